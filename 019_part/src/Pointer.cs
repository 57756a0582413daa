using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Moves the Windows pointer, presses its buttons and turns the wheel for the phone, through
/// SendInput. Buttons the phone holds down are remembered so ReleaseAll can let them go.
/// </summary>
static class Pointer
{
	const uint INPUT_MOUSE = 0;
	const uint MOVE = 0x0001, LEFTDOWN = 0x0002, LEFTUP = 0x0004, RIGHTDOWN = 0x0008, RIGHTUP = 0x0010,
		MIDDLEDOWN = 0x0020, MIDDLEUP = 0x0040, WHEEL = 0x0800, HWHEEL = 0x1000;
	const int WHEEL_DELTA = 120;
	const uint ES_SYSTEM_REQUIRED = 0x01, ES_DISPLAY_REQUIRED = 0x02;

	[StructLayout(LayoutKind.Sequential)]
	struct MOUSEINPUT { public int dx, dy; public int mouseData; public uint dwFlags, time; public IntPtr dwExtraInfo; }
	/// <summary>
	/// INPUT with its union as the mouse member: MOUSEINPUT is the union's largest member, so the
	/// size passed to SendInput is right on 32 and 64 bits.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct INPUT { public uint type; public MOUSEINPUT mi; }

	[DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint n, INPUT[] inputs, int size);
	[DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);

	static readonly object gate = new object();
	static readonly HashSet<string> held = new HashSet<string>();
	/// <summary>
	/// The phone sends fractions of a pixel; what doesn't make a whole one is kept for the next move.
	/// </summary>
	static double restX, restY;

	static void Send(uint flags, int dx = 0, int dy = 0, int data = 0)
	{
		var i = new INPUT[] { new INPUT { type = INPUT_MOUSE, mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } } };
		SendInput(1, i, Marshal.SizeOf(typeof(INPUT)));
	}

	/// <summary>
	/// A relative move in pixels (Windows applies the pointer speed and acceleration).
	/// </summary>
	public static void Move(double dx, double dy)
	{
		lock (gate)
		{
			restX += dx; restY += dy;
			int x = (int)Math.Truncate(restX), y = (int)Math.Truncate(restY);
			if (x == 0 && y == 0) return;
			restX -= x; restY -= y;
			Send(MOVE, x, y);
		}
	}

	/// <summary>
	/// "left", "right" or "middle", down or up. Other names do nothing.
	/// </summary>
	public static void Button(string b, bool down)
	{
		uint flag = b == "left" ? (down ? LEFTDOWN : LEFTUP) : b == "right" ? (down ? RIGHTDOWN : RIGHTUP) : b == "middle" ? (down ? MIDDLEDOWN : MIDDLEUP) : 0;
		if (flag == 0) return;
		lock (gate)
		{
			Send(flag);
			if (down) held.Add(b); else held.Remove(b);
		}
	}

	/// <summary>
	/// Whole wheel notches; positive turns up (or right when horizontal).
	/// </summary>
	public static void Wheel(int steps, bool horizontal)
	{
		if (steps != 0) Send(horizontal ? HWHEEL : WHEEL, 0, 0, steps * WHEEL_DELTA);
	}

	/// <summary>
	/// Lets go of every button the phone still holds. Nothing is sent when none is held.
	/// </summary>
	public static void ReleaseAll()
	{
		lock (gate)
		{
			foreach (var b in new List<string>(held)) Button(b, false);
			restX = restY = 0;
		}
	}

	/// <summary>
	/// The host renews the lease while a phone is driving the PC: each renewal resets the idle
	/// timers, so the screen stays on and the PC awake while the phone is in use.
	/// </summary>
	public static void RenewLease() { SetThreadExecutionState(ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED); }

	/// <summary>
	/// The host ends the lease: the idle timers run again from here, and nothing stays pressed.
	/// </summary>
	public static void EndLease() { ReleaseAll(); }
}
