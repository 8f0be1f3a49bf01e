/*
 * Opens ProgressDisplay and checks its icon, its read-only text box and its close button, then
 * checks NumberTools.SQLversionConverter on two version strings.
 */
using sqlservermigralo;
using Utils.NumberTools;
using Xunit;

namespace Tests
{
    public class FormAndNumberTests
    {
        [Fact]
        public void ProgressDisplayOpensWithIconAndBezarClosesIt()
        {
            ProgressDisplay display = new ProgressDisplay();
            display.Show();

            Assert.True(display.Visible);
            Assert.Equal(16, display.Icon.Width);
            Assert.True(display.textBoxProgressDisplay.ReadOnly);
            display.textBoxProgressDisplay.AppendText("a.mdf 50%");
            Assert.Equal("a.mdf 50%", display.textBoxProgressDisplay.Text);

            // Closing a form shown without a dialog disposes it, so IsDisposed shows that Bezár
            // closed the window.
            display.buttonBezar.PerformClick();
            Assert.True(display.IsDisposed);
        }

        [Theory]
        [InlineData("12.0.2000.8", 1200)]
        [InlineData("10.50.1600.1", 1005)]
        public void SQLversionConverterKeepsMajorAndFirstMinorDigit(string version, int expected)
        {
            Assert.Equal(expected, NumberTools.SQLversionConverter(version));
        }
    }
}
