using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.OidcClient.Browser;

namespace BelbeTec.Helpers;

/// <summary>
/// Shows the sign-in page through navigate (the Login screen's web view) and waits for the
/// provider's redirect on the loopback address of options.EndUrl.
/// </summary>
public class KeycloakBrowser : IBrowser
{
    private readonly Action<Uri> _navigate;

    public KeycloakBrowser(Action<Uri> navigate)
    {
        _navigate = navigate;
    }

    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        using var listener = new HttpListener();
        // This runs before the try, so a prefix HttpListener rejects (for example one not ending
        // in "/") throws to the caller rather than becoming UnknownError.
        listener.Prefixes.Add(options.EndUrl);
        try
        {
            // The listener starts before navigating, so a fast redirect finds it already
            // listening.
            listener.Start();
            _navigate(new Uri(options.StartUrl));

            var contextTask = listener.GetContextAsync();
            // Cancelling ends the delay as cancelled; WhenAny still returns it, so cancellation is
            // reported as Timeout, not thrown.
            var timeout = Task.Delay(options.Timeout, cancellationToken);
            if (await Task.WhenAny(contextTask, timeout) != contextTask)
                return new BrowserResult { ResultType = BrowserResultType.Timeout, Error = "The sign-in page was not completed" };

            var context = await contextTask;
            var page = Encoding.UTF8.GetBytes("<html><body>Signed in. Returning to Zaldelin Desktop ...</body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page, cancellationToken);
            context.Response.Close();
            // The full redirect URL, query included, is handed back for the OIDC client to parse.
            return new BrowserResult { ResultType = BrowserResultType.Success, Response = context.Request.Url!.ToString() };
        }
        catch (Exception ex)
        {
            return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = ex.Message };
        }
    }
}
