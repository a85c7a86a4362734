// The one setting that points the replaced service clients at this machine: the environment
// variable TOOLKIT14_SERVICES holds the stand-in server's address; each service lies under its own
// path there. Unset, a client speaks to the service's own address.
namespace Stubs;

public static class ServiceAddress
{
    public static string Of(string standInPath, string serviceAddress) =>
        Environment.GetEnvironmentVariable("TOOLKIT14_SERVICES") is string local && local.Length > 0 ? local.TrimEnd('/') + standInPath : serviceAddress;
}
