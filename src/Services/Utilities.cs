/*
 * Reports whether the internet is reachable. MAUI connectivity must report full internet access,
 * and then a ping to the timesheet server's host must succeed within three seconds; any exception
 * yields false.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Networking;
using System.Net.NetworkInformation;

namespace Tempores.Services
{
    public static class Utilities
    {
        public static async Task<bool> IsInternetAsync()
        {
            try
            {
                var currentNetwork = Connectivity.Current.NetworkAccess;
                var isConnected = currentNetwork == NetworkAccess.Internet;
                if (!isConnected)
                    return false;

                using var ping = new Ping();
                var reply = await ping.SendPingAsync("timesheet.example", 3000);
                return reply.Status == IPStatus.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
