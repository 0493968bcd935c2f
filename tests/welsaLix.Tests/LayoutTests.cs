using System.Reflection;
using Xunit;

namespace welsaLix.Tests
{
    public class LayoutTests
    {
        [Fact]
        public void ProgramAssemblyLoads()
        {
            Assert.NotNull(Assembly.Load("welsaLix"));
        }
    }
}
