using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using UnityEngine;
using Xunit;

// The engine's state is shared, so the tests play one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The jobs of shared/jobs.md, each played through the example host on the stand-in engine
/// against the stand-in ad server. What the player sees and what the server is sent are read from
/// the output.
/// </summary>
public class JobTests {
	private static readonly string adServer = AdServer.Start().Urls.First();
	/// <summary>
	/// Args are split on single spaces, so no setting value may contain a space. platform and
	/// screen set Application and Screen. Any other name sets a same-named public field of the
	/// component, if it has one. Android screens are portrait 640x1136; the iPhone one is landscape
	/// 1136x640.
	/// </summary>
	private const string Android = "CallJavaBridge platform=Android screen=640x1136 nextLevel=1";
	/// <summary>
	/// The host here is whatever the screen put in its URL, since the proxy forwards the whole URL
	/// and the server logs it.
	/// </summary>
	private const string AndroidAd = "ad server: POST http://test.android.adserver.example/android/ad/";
	private const string IPhone = "CalliOSPreAd_v2 platform=IPhonePlayer screen=1136x640 nextLevel=1";

	// The javabridge stand-in reads the process's own environment.
	[DllImport("libc")]
	private static extern int setenv(string name, string value, int overwrite);

	private static string Play(string args, params string[] commands) => PlayThrough(adServer, args, commands);

	/// <summary>
	/// Console.Out is swapped for a StringWriter and restored in finally, so a throwing Play still
	/// leaves the console working. Commands are joined into a StringReader that ends. Once every
	/// command is taken and the last wait has passed, Play's loop sees the collection completed and
	/// returns. For example, "wait 2" ends the play about two seconds in.
	/// </summary>
	private static string PlayThrough(string proxy, string args, params string[] commands) {
		Environment.SetEnvironmentVariable("http_proxy", proxy);
		TextWriter console = Console.Out;
		StringWriter output = new StringWriter();
		Console.SetOut(output);
		try {
			Program.Play(args.Split(' '), new StringReader(string.Join("\n", commands)));
		} finally {
			Console.SetOut(console);
		}
		return output.ToString();
	}

	/// <summary>
	/// Reads whatever object the last play left in Player's static list. It gives null when that
	/// play never created the global object.
	/// </summary>
	private static GlobalVariables Global() => GameObject.Find("_KC Global Variable - do not destroy")?.GetComponent<GlobalVariables>();

	[Fact]
	public void PreRollAdIsAskedWithTheQueryAndDrawn() {
		setenv("JAVABRIDGE_OWN_APPS", "com.example.one", 1);
		setenv("JAVABRIDGE_USER_PARAMS", "user_id=42&lang=en", 1);
		// The expected app_name and host "mygame2" show the value lower-cased, with "_", "-" and
		// "&" dropped.
		string output = Play(Android + " myAppName=My_Game-2&", "wait 2");
		// Cleared right after the play, before any assert can fail, so later tests ask without
		// own_apps or user params.
		setenv("JAVABRIDGE_OWN_APPS", "", 1);
		setenv("JAVABRIDGE_USER_PARAMS", "", 1);

		Assert.Contains("warning: NO myBundleIdentifierAndroid", output);
		Assert.Contains("shows loading image", output);
		Assert.Contains("ad server: POST http://mygame2.android.adserver.example/android/ad/pread/pread.pl own_apps=com.example.one&app_ver=com.example.preadplugintest&app_name=mygame2&user_id=42&lang=en&r_adtype=p\n", output);
		// The 320x480 size comes from the PNG header that the stub's LoadImage reads. The image is
		// drawn stretched over the whole 640x1136 screen.
		Assert.Contains("shows image 320x480 in (0, 0, 640, 1136)", output);
		Assert.Equal("mygame2", Global().global_app_name);
		Assert.Equal("com.example.preadplugintest", Global().global_app_build_id);
	}

	[Fact]
	public void AdServerDownContinuesAtOnce() {
		// Nothing listens on loopback port 1, so every request fails to connect. The test expects
		// level 1 within one second and no ad drawn.
		string output = PlayThrough("http://127.0.0.1:1", Android, "wait 1");

		Assert.DoesNotContain("shows image", output);
		Assert.Contains("level 1 loaded", output);
	}

	[Fact]
	public void TapAboveLine415OpensTheStoreLinkAndContinues() {
		// The taps at y 910 and y 930 in the next test fall on either side of the boundary that
		// the test names refer to.
		string output = Play(Android, "wait 2", "tap 320 910", "wait 1");

		Assert.Contains(AndroidAd + "pread/redirect.pl?adgame.png", output);
		Assert.Contains("opens market://details?id=com.example.adgame\n", output);
		Assert.Contains("level 1 loaded", output);
	}

	[Fact]
	public void TapBelowLine415Continues() {
		string output = Play(Android, "wait 2", "tap 320 930", "wait 0.5");

		Assert.DoesNotContain("opens", output);
		Assert.Contains("level 1 loaded", output);
	}

	[Fact]
	public void SecondVisitShowsThePostRollAndQuits() {
		string output = Play(Android, "wait 2", "back", "wait 0.5", "load 0", "wait 2", "tap 320 930", "wait 1");

		Assert.Contains(AndroidAd + "postad/postad.pl", output);
		// The pattern requires level 1 before level 0, the post-roll image after that, and "quits"
		// as the final line of output.
		Assert.Matches("level 1 loaded\n(.*\n)*level 0 loaded\n(.*\n)*shows image 320x480 .*\nquits\n$", output);
	}

	[Fact]
	public void PremiumAppAsksNoAdAndContinues() {
		string output = Play(Android + " premiumApp=true", "wait 0.5");

		Assert.DoesNotContain("ad server", output);
		Assert.Contains("level 1 loaded", output);
		Assert.True(Global().premiumApp);
	}

	[Fact]
	public void ResumeMakesThePostRollContinue() {
		// Pausing and resuming during the post-roll, then pressing back, must lead to level 1 a
		// second time rather than to quitting.
		string output = Play(Android, "wait 2", "tap 320 930", "load 0", "wait 2", "pause", "resume", "back", "wait 0.5");

		Assert.Contains(AndroidAd + "postad/postad.pl", output);
		Assert.DoesNotContain("quits", output);
		Assert.Equal(2, Regex.Count(output, "level 1 loaded"));
	}

	[Fact]
	public void AndroidScreenDoesNothingOnOtherPlatforms() {
		// The exact output proves that the only output on another platform is the level load and
		// the disable line: no request is logged and no image is drawn.
		Assert.Equal("level 0 loaded\nCallJavaBridge disabled\n", Play("CallJavaBridge platform=LinuxPlayer nextLevel=1", "wait 0.5"));
		Assert.Null(Global());
	}

	[Fact]
	public void IosPreRollAdIsAskedAndSkipped() {
		string output = Play(IPhone, "wait 2", "tap 500 500", "wait 0.5");

		Assert.Contains("warning: NO myAppName", output);
		Assert.Contains("ad server: POST http://test.iphone.adserver.example/games/ad/pread/pread.pl app_ver=com.example.gadgets.test&app_name=test&r_adtype=l\n", output);
		Assert.Equal("app_ver=com.example.gadgets.test&app_name=test&r_adtype=l", Global().global_app_query);
		Assert.Contains("shows image 480x320 in (0, 0, 1136, 640)", output);
		Assert.DoesNotContain("opens", output);
		Assert.Contains("level 1 loaded", output);
	}

	[Fact]
	public void IosTapInTheTopHalfOpensTheStoreLinkAndContinues() {
		string output = Play(IPhone, "wait 2", "tap 500 100", "wait 1");

		Assert.Contains("opens itms-apps://apps.example/app/adgame\n", output);
		Assert.Contains("level 1 loaded", output);
	}

	[Fact]
	public void LaunchIsReportedUntilAnsweredOk() {
		// The stub's PlayerPrefs rereads its file on every call, so deleting the file clears the
		// stored id and flags.
		File.Delete(Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt"));
		string first = Play(IPhone, "wait 3");
		string id = PlayerPrefs.GetString("myUI");

		Assert.True(Guid.TryParse(id, out _));
		Assert.Contains("ad server: GET http://www.adserver.example/games/detect.pl?isu=" + id + "&app_id=test", first);
		Assert.Equal("1", PlayerPrefs.GetString("myFirstConnection"));
		// The second play, with myFirstConnection already "1", must send no report and keep the
		// same id.
		Assert.DoesNotContain("detect.pl", Play(IPhone, "wait 1"));
		Assert.Equal(id, PlayerPrefs.GetString("myUI"));
	}

	[Fact]
	public async Task ShortStoredIdIsReplacedAndAnotherReplyIsTriedAgain() {
		File.Delete(Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt"));
		// A nine-character id is stored beforehand; the asserts below require a GUID in its place
		// after the play.
		PlayerPrefs.SetString("myUI", "123456789");
		WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
		builder.Logging.ClearProviders();
		using WebApplication wrongReplies = builder.Build();
		wrongReplies.Urls.Add("http://127.0.0.1:0");
		// Long enough to pass for an ad, so the screen stays until the report is answered.
		wrongReplies.Run(context => context.Response.WriteAsync(string.Concat(Enumerable.Repeat("NO ", 20))));
		await wrongReplies.StartAsync();

		PlayThrough(wrongReplies.Urls.First(), IPhone, "wait 3");
		string id = PlayerPrefs.GetString("myUI");
		Assert.True(Guid.TryParse(id, out _));
		Assert.Equal("0", PlayerPrefs.GetString("myFirstConnection"));
		Assert.Contains("detect.pl?isu=" + id + "&app_id=test", Play(IPhone, "wait 3"));
		Assert.Equal("1", PlayerPrefs.GetString("myFirstConnection"));
	}

	[Fact]
	public void IosScreenDoesNothingOnOtherPlatforms() {
		Assert.Equal("level 0 loaded\nCalliOSPreAd_v2 disabled\n", Play("CalliOSPreAd_v2 platform=Android nextLevel=1", "wait 0.5"));
		Assert.Null(Global());
	}

	[Fact]
	public void OlderIosComponentStaysEnabledOnlyOnIosAndTheEditors() {
		Assert.Equal("level 0 loaded\n", Play("CalliOsPreAd platform=WindowsEditor", "wait 0.1"));
		Assert.Equal("level 0 loaded\nCalliOsPreAd disabled\n", Play("CalliOsPreAd platform=Android", "wait 0.1"));
	}

	[Fact]
	public void EachCallGivesANewGuid() {
		// Both components' identifier methods must give a parsable GUID that differs on the next
		// call.
		foreach (Func<string> identifier in new Func<string>[] { CalliOsPreAd.GetUniqueIdentifier, CalliOSPreAd_v2.GetUniqueIdentifier }) {
			string first = identifier();
			Assert.True(Guid.TryParse(first, out _));
			Assert.NotEqual(first, identifier());
		}
	}
}
