namespace Steady.Core.Api;

/// Where the sign-in session is kept between launches on this PC.
public interface ISessionStore
{
    /// <summary>
    /// Returns null when no session is kept.
    /// </summary>
    Session? Load();
    void Save(Session session);
    void Clear();

    /// This PC's "trust this device" token, kept on its own slot so the
    /// next sign-in can present it. Empty when never set.
    string LoadDeviceToken();

    /// <summary>
    /// Kept apart from Save/Clear; StoreSession never calls this with an empty token.
    /// </summary>
    void SaveDeviceToken(string token);
}
