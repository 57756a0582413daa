using System.Collections.Generic;

namespace EvviVia
{
    /// <summary>
    /// One Pro module. ProService starts every registered module while the licence is valid and
    /// covers this build, and stops them all otherwise. Id is what the capabilities list names.
    /// </summary>
    interface IProModule
    {
        string Id { get; }
        void Start(ProContext c);
        void Stop();
    }

    /// <summary>
    /// A module that takes events from the core. OnEvent runs on a pool thread and returns true
    /// when the event was taken, so no later module sees it.
    /// </summary>
    interface IProEvents
    {
        bool OnEvent(string name, Dictionary<string, object> v);
    }
}
