// Stand-in for the AuthenticationType of the Bc.Development.DevOps package, which no package registry serves.
namespace Bc.Development.DevOps;

public enum AuthenticationType
{
    None,
    UserPassword
}
