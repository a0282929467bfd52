// Stand-in for Plugin.Firebase's cloud messaging, which can't be had here: the device's push
// token, a random one made when it is first asked for; asking for it needs the network.
using System.Security.Cryptography;
using Microsoft.Maui.Networking;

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

            public Task<string> GetTokenAsync() => Connectivity.Current.NetworkAccess == NetworkAccess.Internet
                ? Task.FromResult(_token.Value)
                : Task.FromException<string>(new IOException("No network connection: the push token can't be fetched."));
        }
    }
}
