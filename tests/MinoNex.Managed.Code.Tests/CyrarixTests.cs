using Xunit;

namespace MinoNex.Managed.Code.Tests
{
    public class CyrarixTests
    {
        [Fact]
        public void RemoveLastBackslash_drops_one_trailing_backslash_and_keeps_empty_or_null()
        {
            var cyrarix = new Cyrarix();
            Assert.Equal(@"C:\Temp\", cyrarix.RemoveLastBackslash(@"C:\Temp\\"));
            Assert.Equal(@"C:\Temp", cyrarix.RemoveLastBackslash(@"C:\Temp"));
            Assert.Equal("", cyrarix.RemoveLastBackslash(""));
            Assert.Null(cyrarix.RemoveLastBackslash(null));
        }
    }
}
