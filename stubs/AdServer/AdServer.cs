// Stand-in for the ad server, on loopback: the ad screens reach it through http_proxy, which
// sends it each request with the whole URL. It logs what it is sent and routes by the path.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;

public static class AdServer {
	// Starts on a free port; the answer's Urls name it.
	public static WebApplication Start() {
		WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
		builder.Logging.ClearProviders();
		builder.WebHost.UseUrls("http://127.0.0.1:0");
		WebApplication app = builder.Build();
		app.Run(Answer);
		app.StartAsync().Wait();
		return app;
	}

	private static async Task Answer(HttpContext context) {
		HttpRequest request = context.Request;
		IFormCollection form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
		Console.WriteLine("ad server: " + request.Method + " " + request.GetDisplayUrl() + " " + string.Join("&", form.Select(f => f.Key + "=" + f.Value)));
		string path = request.Path.Value, image = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(path));
		if (path.EndsWith("/pread.pl") || path.EndsWith("/postad.pl")) {
			context.Response.Redirect("http://" + request.Host + "/ads/adgame" + (form["r_adtype"] == "l" ? "_landscape" : "") + ".png");
		} else if (path.StartsWith("/ads/") && File.Exists(image)) {
			await context.Response.SendFileAsync(image);
		} else if (path.EndsWith("/redirect.pl")) {
			string ad = request.QueryString.Value.TrimStart('?').Replace(".png", "");
			context.Response.Redirect(path.StartsWith("/android/") ? "market://details?id=com.example." + ad : "itms-apps://apps.example/app/" + ad);
		} else if (path.EndsWith("/detect.pl")) {
			await context.Response.WriteAsync("OK");
		} else {
			context.Response.StatusCode = 404;
			await context.Response.WriteAsync("Not Found");
		}
	}
}
