/*
 * Turns each VoiceChecks rule into an xUnit assertion named by its label.
 */
using Xunit;

namespace Hauntfall.Tests
{
    public class VoiceCodecTests
    {
        [Fact]
        public void VoiceRulesHold() => VoiceChecks.Rules((ok, label) => Assert.True(ok, label));
    }
}
