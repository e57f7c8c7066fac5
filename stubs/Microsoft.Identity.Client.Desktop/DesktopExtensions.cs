// Stand-in for the Microsoft.Identity.Client.Desktop package, which the registry does not serve.
// Its one member that ObsaRex calls hands the builder on unchanged: ObsaRex signs in through its
// own ICustomWebUi (SignInWebUi), so no embedded browser needs registering here.
namespace Microsoft.Identity.Client.Desktop;

public static class DesktopExtensions
{
    public static PublicClientApplicationBuilder WithWindowsEmbeddedBrowserSupport(this PublicClientApplicationBuilder builder)
        => builder;
}
