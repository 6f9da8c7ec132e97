/*
 * Checks the site's input validation patterns from InputOutputProcessor as plain regular
 * expressions, each with one value it must match and two it must not. A second test pins the user
 * name length pattern to its bounds.
 */
using System.Text.RegularExpressions;
using QuaveRen.Server.Management;
using Xunit;

namespace QuaveRen.Tests.Site
{
    public class InputRulesTests
    {
        /// <summary>
        /// Each row gives a pattern, an accepted value, a refused value and a second refused value.
        /// The report file row shows that a browser-style full path and an upper-case extension
        /// still pass, and the resource and logical name rows refuse the empty string.
        /// </summary>
        [Theory]
        [InlineData(InputOutputProcessor.EmailValidationExpression, "anna.smith@example.test", "anna@example", "no-at.example.test")]
        [InlineData(InputOutputProcessor.UserNameValidationExpression, "Anna Smith", ".hidden", "a/b")]
        [InlineData(InputOutputProcessor.ResourceNameValidationExpression, "Sales 2024", "a:b", "")]
        [InlineData(InputOutputProcessor.RoleNameValidationExpression, "Sales", "user$anna", "a,b")]
        [InlineData(InputOutputProcessor.StringValidationExpression, "plain text", "<b>bold</b>", "a>b")]
        [InlineData(InputOutputProcessor.ReportFileValidationExpression, "C:\\fakepath\\Sales.RDLX", "Sales.txt", "rdlx")]
        [InlineData(InputOutputProcessor.StyleFileValidationExpression, "Blue.rdlx-styles", "Blue.rdlx", "Blue.rdlx-theme")]
        [InlineData(InputOutputProcessor.ThemeFileValidationExpression, "Dark.rdlx-theme", "Dark.rdlx-styles", "Dark.theme")]
        [InlineData(InputOutputProcessor.SemanticModelFileValidationExpression, "Orders.zip", "Orders.rdlx", "zip")]
        [InlineData(InputOutputProcessor.LogicalTableAndColumnNameValidationExpression, "Order Date", "[Order]", "")]
        public void ExpressionsAcceptAndRefuse(string expression, string accepted, string refused, string alsoRefused)
        {
            Assert.Matches(expression, accepted);
            Assert.DoesNotMatch(expression, refused);
            Assert.DoesNotMatch(expression, alsoRefused);
        }

        [Fact]
        public void UserNamesAreAtMost255Characters()
        {
            // 255 characters match while 256 characters and the empty string do not, so the
            // accepted length runs from 1 to 255.
            Assert.Matches(InputOutputProcessor.UserNameLengthValidationExpression, new string('a', 255));
            Assert.DoesNotMatch(InputOutputProcessor.UserNameLengthValidationExpression, new string('a', 256));
            Assert.DoesNotMatch(InputOutputProcessor.UserNameLengthValidationExpression, string.Empty);
        }
    }
}
