using Xunit;
namespace Raldator.LibUtils.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void SettingsReachTheLibrary()
		{
			TestEnv.SetSetting("SmokeKey", "42");
			Assert.Equal(42, new FenveviaConfigSettings().GetInt("SmokeKey", 0));
			Assert.Equal("/tmp/raldator-tests/data", ProductSettings.DataFolder);
		}
	}
}
