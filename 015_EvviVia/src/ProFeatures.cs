/*
 * Holds the fixed list of paid features and looks one up by id. Each of the 13 rows is a
 * four-element string array, and callers read its fields by position. Find scans the rows in order
 * and returns the matching row itself rather than a copy.
 */
using System;

namespace EvviVia
{
    // The catalogue of paid features, kept in one list so every place that shows
    // them agrees about which features exist and what they are called.
    // Each row: id, menu name, the text shown in the menu, the spoken version.
    internal static class ProFeatures
    {
        /// <summary>
        /// Column 0 is the lookup key Find compares against, column 1 the short menu name, column 2
        /// the full menu description, and column 3 a shorter phrase for spoken output. The ids in
        /// column 0 are all different, so every id maps to exactly one row. A new feature needs all
        /// four columns filled, because callers index them directly and a shorter row would make
        /// that indexing fail. The order of the rows is the order a caller gets when it walks the
        /// list.
        /// </summary>
        public static readonly string[][] All = new string[][] {
            new string[] { "talnovo", "TalnoVo assistant (Preview)", "Ask in your own words, typed or spoken, and TalnoVo does it on your PC: \"snap this window left\", \"make the screen warmer and turn the music down\", \"put these two side by side on the other monitor\". It shows every step, asks before anything risky, and one Undo puts a task back. It thinks with an AI model you choose: one on this PC (nothing leaves the PC) or a cloud service with your key.", "an assistant that does things on your PC, with one Undo" },
            new string[] { "dictation", "Dictation", "Hold a key, talk, and your words are typed into any text box, cleaned up (punctuation, fillers, \"scratch that\") by the speech engines on this PC.", "hold a key, talk, and the words are typed in any program" },
            new string[] { "remote", "Phone remote", "Control this PC from your phone over your own Wi-Fi: a trackpad, the keyboard, the buttons of the Touch Bar, typing and your voice. Nothing goes through the internet.", "your phone as a trackpad, keyboard and Touch Bar" },
            new string[] { "tts", "Natural voices", "Natural offline voices for spoken feedback and for reading text aloud, instead of the Windows voices. The voices run on this PC.", "natural offline voices for feedback and reading aloud" },
            new string[] { "meeting", "Meeting notes", "An offline transcript of a call (your microphone and the sound of the PC) with a visible recording indicator, and an optional summary written by your own AI model.", "an offline transcript of a call, with a summary" },
            new string[] { "shot", "Screenshot editor and screen recorder", "Mark up a screenshot: arrows, numbered steps, text, callouts, blur, solid redaction, magnifier, spotlight, crop and a beautiful background; marks stay editable later. Record the screen, a window or an area as an MP4 video or a GIF. Capture a whole scrolling page in one picture. Do a task once and get a step-by-step guide with a picture and a caption for every click. Everything stays on this PC.", "mark up screenshots, record the screen, scrolling screenshots, step-by-step guides" },
            new string[] { "magnifier", "Magnifier extras", "The magnifier picks its own look for each program (a profile for your editor, another for your browser, another for a spreadsheet, switched by itself when the program comes to the front), shows up to four watched areas at once, and can show the magnified view on a second monitor.", "a magnifier that changes its look for each program, several watched areas and a magnified view on a second monitor" },
            new string[] { "memory", "Memory", "Find anything you read, copied or heard on this PC again: \"that article about the budget last week\", \"the link Nadia sent\". SlyPilot keeps the text of the windows you work in (never password managers, private windows or banking), encrypted for you, on this PC only, for as long as you choose; search it or ask your AI model about it.", "search what you read, copied and heard on this PC" },
            new string[] { "sync", "Settings sync", "Keep your settings the same on every PC you use: the Touch Bar, your text expansions and snippets, voice macros and aliases, shortcuts, automations and workspaces travel through a folder you choose (OneDrive, Dropbox or a network share). Settings that only fit one PC (window places, monitors, the microphone, the phone pairing) stay where they are.", "the same settings on every PC, through a folder you choose" },
            new string[] { "taskbar", "SlyTaskbar (Preview)", "A taskbar of SlyPilot's own in place of Windows': your programs with live previews, drag to reorder, and Sly Start, a launcher that finds apps, files, settings, SlyPilot commands and the open windows of every desktop, answers sums and asks TalnoVo. The Win key opens it, and Windows' taskbar comes back with one click.", "a taskbar of its own, with the Sly Start launcher" },
            new string[] { "home", "Home Link", "Switch this PC from Google Home, Alexa or Apple Home: \"Hey Google, turn off computer display\", \"Alexa, set computer volume to 30 percent\". It works on your home network; no sound reaches the PC and nothing goes to us.", "smart speakers switch the display, volume and more" },
            new string[] { "calsync", "Calendar accounts", "Two-way sync of your calendars and to-dos with iCloud, Fastmail, Nextcloud, Synology and any CalDAV server: what you change here appears there and the other way round, and what you change offline goes up when you are back online. Holidays, links to calendars and your own calendars stay free.", "keep your calendars the same on every device" },
            new string[] { "people", "Invitations, finding a time and planning your day", "Invite people from an event (a mail with the invitation file), review an invitation you were sent with the clash it makes and answer Accept, Maybe or Decline, see when you are free, find a time that suits you and the people you meet, and let SlyPilot place the tasks that are due in the free stretches of your day. Attendees, actions of events, focus blocks, birthdays and plain calendar files stay free.", "invite people, find a time to meet and plan your day" }
        };

        /// <summary>
        /// Returns the row whose id matches exactly, or null when no row does, so callers must
        /// check for null before reading columns.
        /// </summary>
        public static string[] Find(string id)
        {
            // The comparison is ordinal and case-sensitive: "TTS" finds nothing, while "tts"
            // returns the natural voices row. A null id matches no row, since every id in the list
            // is non-null. If two rows ever shared an id, the first one in the list would win.
            foreach (string[] f in All) if (f[0] == id) return f;
            // An unknown or empty id lands here; it is the only way this method returns null.
            return null;
        }
    }
}
