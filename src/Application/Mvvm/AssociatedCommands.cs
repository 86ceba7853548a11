using System;

namespace GaltaVan.Mvvm
{
    /// <summary>
    /// Associates a command set with the object that raises its commands and the object that
    /// handles them.
    /// </summary>
    public class AssociatedCommands
    {
        /// <summary>
        /// Keeps the command set and its source and target.
        /// </summary>
        public AssociatedCommands(Guid commandSet, object commandSource, object commandTarget)
        {
            CommandSet = commandSet;
            CommandSource = commandSource;
            CommandTarget = commandTarget;
        }

        /// <summary>
        /// The command set's id.
        /// </summary>
        public Guid CommandSet { get; }

        /// <summary>
        /// The object that raises the commands.
        /// </summary>
        public object CommandSource { get; }

        /// <summary>
        /// The object that handles the commands.
        /// </summary>
        public object CommandTarget { get; }
    }
}
