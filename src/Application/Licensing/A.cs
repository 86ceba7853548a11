using System;
using System.Windows;

using GaltaVan.Mvvm;
using GaltaVan.Profiler;

namespace GaltaVan.NetMemProfiler.Licensing
{
    /// <summary>
    /// The licence check. No licence is installed with this build and none can be made here, so
    /// the check tells the user, runs nothing and refuses.
    /// </summary>
    internal static class A
    {
        internal static class HR
        {
            /// <summary>
            /// The edition the installed licence unlocks: Standard, as none is installed.
            /// </summary>
            internal static ProfilerEdition Edition
            {
                get { return ProfilerEdition.Standard; }
            }

            internal static bool S(IDialogService dialogService, bool arg1, bool arg2, Action licensedAction)
            {
                dialogService.ShowMessage("No valid licence is installed, so the profiler cannot be used.",
                    "Profiler", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
