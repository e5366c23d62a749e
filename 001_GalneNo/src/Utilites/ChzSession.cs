/*
 * Keeps one ChzConnectionService shared across screens for the whole process. Client, Config and
 * IsConnected read through to it. Installing a different service, or calling Clear, disposes the
 * previous one.
 */
using SuzIntegration;

namespace GalneNo.Utilites;

/// <summary>Активное подключение к СУЗ между экранами.</summary>
public static class ChzSession
{
    private static ChzConnectionService connection;

    public static ChzConnectionService Connection => connection;

    public static SuzClient Client => connection?.CurrentClient;

    public static SuzConfig Config => connection?.CurrentConfig;

    public static bool IsConnected => Client != null;

    public static void SetConnection(ChzConnectionService service)
    {
        // Setting the same instance again returns early, so a service that is still in use is not
        // disposed.
        if (ReferenceEquals(connection, service))
            return;
        connection?.Dispose();
        connection = service;
    }

    public static void Clear()
    {
        connection?.Dispose();
        connection = null;
    }
}
