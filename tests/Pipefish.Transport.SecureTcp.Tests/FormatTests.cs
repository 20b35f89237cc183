/*
 * Checks that Format.Moment turns a TimeSpan into words: short spans get phrases, and larger ones
 * are given as whole seconds, hours or days.
 */
using System;
using Pipefish.Transport.SecureTcp.Util;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class FormatTests
    {
        [Theory]
        [InlineData(0.5, "less than a second")]
        [InlineData(1.4, "about a second")]
        [InlineData(2, "about two seconds")]
        [InlineData(45, "45 seconds")]
        [InlineData(3600 * 3, "3 hours")]
        [InlineData(86400 * 3, "3 days")]
        public void MomentIsPutInWords(double seconds, string words)
        {
            Assert.Equal(words, Format.Moment(TimeSpan.FromSeconds(seconds)));
        }
    }
}
