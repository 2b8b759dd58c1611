// Stand-in for the LobbyControl mod: the client-side event raised with a client id once that client's connection
// has completed.
using System;

namespace LobbyControl.API
{
    public static class ConnectionEvents
    {
        public static Action<ulong> OnClientConnectionCompletedClient;
    }
}
