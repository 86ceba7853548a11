using System;
using System.Collections.Generic;
using System.Linq;

using GaltaVan.Mvvm;

namespace GaltaVan.UI
{
    /// <summary>
    /// Keeps the live command datas so that one call can make every menu re-query its commands.
    /// </summary>
    public static class UICommandManager
    {
        /// <summary>
        /// Weak references, so registering a command does not keep it alive. Collected entries are
        /// pruned when the list is read.
        /// </summary>
        private static readonly List<WeakReference<NewCommandData>> commands = new List<WeakReference<NewCommandData>>();

        public static IList<NewCommandData> TopLevelCommandBindings
        {
            get
            {
                lock (commands)
                {
                    commands.RemoveAll(r => !r.TryGetTarget(out _));
                    // A target can be collected between RemoveAll and this line, hence the null
                    // filter.
                    return commands.Select(r => { r.TryGetTarget(out NewCommandData c); return c; }).Where(c => c != null).ToList();
                }
            }
        }

        internal static void Register(NewCommandData command)
        {
            lock (commands)
            {
                commands.Add(new WeakReference<NewCommandData>(command));
            }
        }

        public static void UpdateCommands()
        {
            // Iterates over a copy, so a handler may register new commands without changing the
            // list mid-loop.
            foreach (NewCommandData command in TopLevelCommandBindings)
                command.RaiseCanExecuteChanged();
        }
    }

    public class UpdateUICommandEventArgs : EventArgs
    {
        public bool Handled { get; set; }

        public CommandUpdater CommandUpdater { get; } = new CommandUpdater();
    }

    public class CommandUpdater
    {
        /// <summary>
        /// Commands are visible by default but stay disabled until a handler enables them.
        /// </summary>
        public bool Visible { get; set; } = true;

        public bool Enabled { get; set; }
    }
}

namespace GaltaVan.NetMemProfiler.UI
{
    public interface IHelpProvider
    {
        void ShowHelpContents();
        void ShowHelpTopic(string topicId);
    }
}
