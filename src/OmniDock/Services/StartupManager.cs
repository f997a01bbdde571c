using System.Security.Principal;

namespace OmniDock.Services;

public enum StartupState
{
    Enabled, Disabled,
    DisabledByUser, DisabledByPolicy, EnabledByPolicy
}
