/*
 * Sandbox access levels for the app-server, from read-only to full access.
 */
namespace AIHub.Providers.CodexAppServer;

public enum AppServerSandbox
{
    ReadOnly,
    WorkspaceWrite,
    DangerFullAccess,
}
