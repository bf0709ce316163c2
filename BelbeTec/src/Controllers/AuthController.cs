using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BelbeTec.Helpers;
using BelbeTec.IPC;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Zaldelin.Shared.Models;
using Serilog;

namespace BelbeTec.Controllers;

/// <summary>
/// Signs the user in with OpenID Connect against the authority in ZALDELIN_AUTH_URL and keeps the
/// signed-in user.
/// </summary>
public static class AuthController
{
    public const string AuthorityVariable = "ZALDELIN_AUTH_URL";
    public const string ClientId = "zaldelin-desktop";

    private static readonly ILogger _log = Log.ForContext(typeof(AuthController));

    /// <summary>
    /// Never null; an empty User while nobody is signed in.
    /// </summary>
    public static User LoginUser { get; set; } = new();

    public static bool isNewLogin { get; set; }

    /// <summary>
    /// Runs the code flow in the given browser, then finds or creates the user through the daemon
    /// with auto-login on. False when the sign-in fails or is cancelled.
    /// </summary>
    public static async Task<bool> LoginWithKeycloak(IBrowser browser)
    {
        var authority = Environment.GetEnvironmentVariable(AuthorityVariable);
        if (string.IsNullOrWhiteSpace(authority))
        {
            _log.Error("{Variable} is not set; cannot sign in", AuthorityVariable);
            return false;
        }
        try
        {
            var client = new OidcClient(new OidcClientOptions
            {
                Authority = authority,
                ClientId = ClientId,
                Scope = "openid profile email",
                RedirectUri = $"http://127.0.0.1:{FreePort()}/",
                Browser = browser,
            });
            var result = await client.LoginAsync(new LoginRequest());
            if (result.IsError)
            {
                _log.Warning("Sign-in failed: {Error}", result.Error);
                return false;
            }

            string? Claim(string type) => result.User.Claims.FirstOrDefault(c => c.Type == type)?.Value;
            var email = Claim("email");
            if (string.IsNullOrEmpty(email))
            {
                _log.Warning("Sign-in returned no e-mail");
                return false;
            }

            var user = await DaemonIpcClient.GetLoggedUserByEmail(email);
            if (user is null)
            {
                await DaemonIpcClient.SetLoggedUserInfo(new User
                {
                    Email = email,
                    Name = Claim("given_name"),
                    Lastname = Claim("family_name"),
                    Language = LanguageHelper.CurrentLanguage,
                    AutoLogin = 1,
                });
                user = await DaemonIpcClient.GetLoggedUserByEmail(email);
                if (user is null) return false;
            }
            DaemonIpcClient.PatchUserAutoLog(new IPCUserLogRequest { UserId = user.Id, AutoLog = 1 });
            user.AutoLogin = 1;
            LoginUser = user;
            LanguageHelper.Apply(user.Language);
            await UserSettingsController.LoadAsync(user.Id, user.Email, applyHotKey: true);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Sign-in failed");
            return false;
        }
    }

    /// <summary>
    /// Turns auto-login off, so the next start asks to sign in again.
    /// </summary>
    public static void Logoff()
    {
        DaemonIpcClient.PatchUserAutoLog(new IPCUserLogRequest { UserId = LoginUser.Id, AutoLog = 0 });
        KeyboardHotKeyConfig.UnsetHotKey();
        LoginUser = new User();
        isNewLogin = false;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
