// Stand-in for Plugin.Firebase's cloud messaging, which can't be had here: the device's push
// token, a random one made when it is first asked for.
using System.Security.Cryptography;

namespace Plugin.Firebase.CloudMessaging
{
    public interface IFirebaseCloudMessaging
    {
        Task CheckIfValidAsync();
        Task<string> GetTokenAsync();
    }

    public static class CrossFirebaseCloudMessaging
    {
        public static IFirebaseCloudMessaging Current { get; } = new DeviceMessaging();

        sealed class DeviceMessaging : IFirebaseCloudMessaging
        {
            readonly Lazy<string> _token = new(() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());

            public Task CheckIfValidAsync() => Task.CompletedTask;

            public Task<string> GetTokenAsync() => Task.FromResult(_token.Value);
        }
    }
}
