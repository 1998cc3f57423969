using System;
using System.Collections.Generic;

namespace Dopy.Core
{
    /// <summary>
    /// Minimal action registry: a tray menu (or any UI) lists registered actions and triggers
    /// them by id.
    /// </summary>
    public sealed class ActionRegistry
    {
        /// <summary>
        /// Nested name shadows System.Action, so the delegate type must be written fully qualified
        /// inside this class.
        /// </summary>
        public sealed class Action
        {
            public string Id { get; }
            public string Title { get; }
            public System.Action Handler { get; }
            public Action(string id, string title, System.Action handler)
            {
                Id = id;
                Title = title;
                Handler = handler;
            }
        }

        private readonly List<Action> _actions = new List<Action>();
        private readonly Dictionary<string, Action> _index = new Dictionary<string, Action>();

        /// <summary>Register an action; <paramref name="title"/> is the display label.</summary>
        public void Register(string id, string title, System.Action handler)
        {
            var a = new Action(id, title, handler);
            // Ids need not be unique: a repeated id adds a second list entry, so the menu shows
            // both, while the index keeps only the latest handler.
            _actions.Add(a);
            _index[id] = a;
        }

        /// <summary>Every registered action, in registration order.</summary>
        public IReadOnlyList<Action> All() => _actions;

        /// <summary>Invoke by id; returns false if no such action.</summary>
        public bool Trigger(string id)
        {
            // An unknown id is reported as false rather than thrown; a handler's own exception
            // still reaches the caller.
            if (!_index.TryGetValue(id, out var a)) return false;
            a.Handler();
            return true;
        }
    }
}
