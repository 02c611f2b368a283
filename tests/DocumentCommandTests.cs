/*
 * Checks that the command consults its predicate on each CanExecute, runs its action on Execute,
 * and raises CanExecuteChanged when UpdateCommand is called.
 */
using Xunit;

namespace JalreBex.Tests
{
    /// <summary>
    /// Tests of the command through which every toolbar button of the preview window acts.
    /// </summary>
    public class DocumentCommandTests
    {
        [Fact]
        public void CommandFollowsItsPredicateAndRaisesCanExecuteChanged()
        {
            int pageNumber = 0;
            int changedCount = 0;
            // The predicate allows two pages: it holds at 0 (0 + 1 < 2) and fails after one step
            // (1 + 1 < 2 is false).
            DocumentCommand goToNextPageCommand = new DocumentCommand(
                p => pageNumber + 1 < 2,
                p => ++pageNumber);
            goToNextPageCommand.CanExecuteChanged += (sender, e) => changedCount++;

            Assert.True(goToNextPageCommand.CanExecute(null));
            goToNextPageCommand.Execute(null);
            Assert.Equal(1, pageNumber);
            Assert.False(goToNextPageCommand.CanExecute(null));

            goToNextPageCommand.UpdateCommand();
            Assert.Equal(1, changedCount);
        }
    }
}
