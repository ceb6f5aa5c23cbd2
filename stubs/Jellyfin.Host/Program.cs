// Stand-in for the Jellyfin server, which no registry serves. It does Jellyfin's part for the
// plug-in and no more: it creates Plugin with its own paths and XML serializer, writes the
// catalog's address into the plug-in's configuration as an administrator would, runs the plug-in's
// service registrator, adds the plug-in's controllers, and turns the X-Emby-Token header of a
// request into Jellyfin's claims for the users of its settings.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Jellyfin.Plugin.BrileTra;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);
var paths = new HostApplicationPaths(Path.GetFullPath(builder.Configuration["Host:DataPath"] ?? "data", builder.Environment.ContentRootPath));
var plugin = new Plugin(paths, new HostXmlSerializer());
var configuration = plugin.Configuration;
configuration.CatalogUrl = builder.Configuration["Host:CatalogUrl"] ?? string.Empty;
plugin.UpdateConfiguration(configuration);

builder.Services.AddSingleton<IApplicationPaths>(paths);
builder.Services.AddHttpClient();
builder.Services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly);
builder.Services.AddAuthentication("Jellyfin").AddScheme<AuthenticationSchemeOptions, TokenAuthenticationHandler>("Jellyfin", null);
builder.Services.AddAuthorization();
// The plug-in's registrator does not use the application host, so none is handed in.
new PluginServiceRegistrator().RegisterServices(builder.Services, null!);

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

internal sealed record HostUser(string Name, Guid Id, string Token, bool Administrator);

internal sealed class TokenAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var token = Request.Headers["X-Emby-Token"].ToString();
        var user = configuration.GetSection("Host:Users").Get<List<HostUser>>()?.FirstOrDefault(item => token.Length > 0 && item.Token == token);
        if (user is null)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var claims = new List<Claim> { new("Jellyfin-UserId", user.Id.ToString()), new(ClaimTypes.Name, user.Name) };
        if (user.Administrator)
        {
            claims.Add(new Claim(ClaimTypes.Role, "Administrator"));
        }

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name)));
    }
}

internal sealed class HostApplicationPaths(string root) : IApplicationPaths
{
    public string ProgramDataPath => root;

    public string WebPath => Path.Combine(root, "web");

    public string ProgramSystemPath => AppContext.BaseDirectory;

    public string DataPath => Path.Combine(root, "data");

    public string ImageCachePath => Path.Combine(CachePath, "images");

    public string PluginsPath => Path.Combine(root, "plugins");

    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");

    public string LogDirectoryPath => Path.Combine(root, "log");

    public string ConfigurationDirectoryPath => Path.Combine(root, "config");

    public string SystemConfigurationFilePath => Path.Combine(ConfigurationDirectoryPath, "system.xml");

    public string CachePath => Path.Combine(root, "cache");

    public string TempDirectory => Path.Combine(root, "temp");

    public string VirtualDataPath => DataPath;

    public string TrickplayPath => Path.Combine(DataPath, "trickplay");

    public string BackupPath => Path.Combine(DataPath, "backups");

    public void MakeSanityCheckOrThrow()
    {
    }

    public void CreateAndCheckMarker(string path, string markerName, bool recursive = false)
    {
    }
}

internal sealed class HostXmlSerializer : IXmlSerializer
{
    public object? DeserializeFromStream(Type type, Stream stream) => new System.Xml.Serialization.XmlSerializer(type).Deserialize(stream);

    public void SerializeToStream(object obj, Stream stream) => new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(stream, obj);

    public void SerializeToFile(object obj, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var stream = File.Create(file);
        SerializeToStream(obj, stream);
    }

    public object? DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return DeserializeFromStream(type, stream);
    }

    public object? DeserializeFromBytes(Type type, byte[] buffer) => DeserializeFromStream(type, new MemoryStream(buffer));
}
