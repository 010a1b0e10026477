/*
 * Checks the DebugMessageManager from the ManagerProxy singleton against values written with
 * SetRegistry. The debug flags follow the root and mw_gate keys, and GetForcedExchangeFile gives
 * null while that exchange isn't forced.
 */
using DAO.Sylenor;
using Xunit;

namespace DAO_BASE.Tests
{
    public class DebugMessageTests : TestBase
    {
        [Fact]
        public void DebugFlags_FromMillewinAndGateSettings()
        {
            var messaggi = ManagerProxy.getInstance().DebugMessageManager;
            Assert.False(messaggi.IsMwDebugging() || messaggi.IsGateDebugging() || messaggi.IsGateDeveloping());

            // The root value is upper-case YES yet still turns IsMwDebugging on, and only the
            // mw_gate develop key has been set, so just the developing flag follows it.
            SetRegistry("", "debug", "YES");
            SetRegistry("mw_gate", "develop", "yes");
            Assert.True(messaggi.IsMwDebugging());
            Assert.False(messaggi.IsGateDebugging());
            Assert.True(messaggi.IsGateDeveloping());

            SetRegistry("mw_gate", "debug", "yes");
            SetRegistry("mw_gate", "develop", "no");
            Assert.True(messaggi.IsGateDebugging());
            Assert.False(messaggi.IsGateDeveloping());
        }

        [Fact]
        public void NoBoxBelowTheDebugLevelAndNoFileWhenForcedExchangeIsOff()
        {
            var messaggi = ManagerProxy.getInstance().DebugMessageManager;
            SetRegistry("", "debug", "yes");
            // These calls go through two MsgDbg overloads with the caller name in different places
            // and carry no assertion. They only have to return, each with a level below the
            // threshold in force.
            messaggi.MsgDbg("sotto il livello di default ERR", Utility.Tools.ErrorLevelTypes.WARNING, "Test");
            SetRegistry("", "debug_level", "Error");
            messaggi.MsgDbg("Test", "sotto il livello Error", Utility.Tools.ErrorLevelTypes.Info);

            Assert.Null(messaggi.GetForcedExchangeFile("DEMAT", "invio"));
            SetRegistry("mw_gate", "DEMAT_forced_request", "no");
            Assert.Null(messaggi.GetForcedExchangeFile("DEMAT", "invio", false));
        }
    }
}
