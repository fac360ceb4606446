using System;
using LordeTor.Helpers;
using Xunit;

namespace LordeTor.Tests
{
    public class StartTests : JobTest
    {
        [Fact]
        public void J2_LogIn_ShowsTheShellAndStoresTheToken()
        {
            StartLoggedIn();
            Assert.StartsWith("== StartPage: Home page ==\ntabs: [Home] Moves Functions About", Screen);
            Assert.NotEqual("", Settings.AccessToken);
        }
    }
}
