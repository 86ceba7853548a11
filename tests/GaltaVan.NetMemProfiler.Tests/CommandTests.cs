/*
 * Checks the view model's Visual Studio start and debug commands on an application built by
 * TestSupport. With no solution open, they stay hidden and disabled. UpdateUI raises
 * CanExecuteChanged so that menus ask for the command state again.
 */
using Xunit;

namespace GaltaVan.NetMemProfiler.Tests
{
    public class CommandTests
    {
        [Fact]
        public void WithoutASolutionTheStartCommandsAreHiddenAndDisabled()
        {
            var app = TestSupport.CreateApplication();
            var commands = new[]
            {
                app.ViewModel.StartVsProjectCommandData, app.ViewModel.DebugVsProjectCommandData,
                app.ViewModel.StartSelectedVsProjectCommandData, app.ViewModel.DebugSelectedVsProjectCommandData,
                app.ViewModel.StartSelectedVsWebProjectCommandData, app.ViewModel.DebugSelectedVsWebProjectCommandData,
            };

            foreach (var command in commands)
            {
                Assert.False(command.CanExecute(null));
                Assert.False(command.Visible);
            }
            // Starting the active profiler project needs the Professional edition.
            Assert.False(app.ViewModel.StartProjectActiveCommandData.CanExecute(null));
        }

        [Fact]
        public void UpdatingTheCommandsMakesMenusQueryThemAgain()
        {
            var app = TestSupport.CreateApplication();
            int queries = 0;
            // Counts CanExecuteChanged raises. One UpdateUI call must raise it exactly once for
            // this command, so 1 is expected.
            app.ViewModel.StartVsProjectCommandData.CanExecuteChanged += (sender, e) => queries++;

            app.UpdateUI();

            Assert.Equal(1, queries);
        }
    }
}
