/*
 * Checks that SecurityHelper.CheckSecurity asks the IEnterPassword view only when the setup
 * carries a Security attribute, and then returns the user's answer; with no attribute it returns
 * true without asking.
 */
using CipDevice.Interface;
using Xunit;

namespace HardwareLibrary.Tests
{
    public class SecurityTests
    {
        [Theory]
        [InlineData("", false, true, 0)]
        [InlineData("s3cret", true, true, 1)]
        [InlineData("s3cret", false, false, 1)]
        public void CheckSecurityAsksThePasswordViewOnlyWhenSecuritySet(string security, bool userAnswer, bool expected, int asked)
        {
            var ei = Setup.NewEasyIntegrator(configAttributes: security == "" ? "" : $"Security=\"{Hatzfana.hatzfen(security)}\"");
            var view = new PasswordView { Answer = userAnswer };
            // The library gets its IEnterPassword through Views.EnterPassword, so this sends its
            // request to the counting view.
            Views.EnterPassword = () => view;

            Assert.Equal(expected, SecurityHelper.CheckSecurity(ei));
            Assert.Equal(asked, view.Shown);
        }

        private sealed class PasswordView : IEnterPassword
        {
            public bool Answer;
            public int Shown;

            public bool? ShowDialog()
            {
                Shown++;
                return Answer;
            }
        }
    }
}
