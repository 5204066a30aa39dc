using Xunit;
namespace Project.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs() { Assert.True(System.IO.File.Exists(System.IO.Path.Combine(System.AppContext.BaseDirectory, "..", "..", "..", "..", "bin", "mp3.exe"))); }
    }
}
