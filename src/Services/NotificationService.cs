using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ValneVik.Zeit.Models;

namespace ValneVik.Zeit.Services
{
    /// <summary>
    /// Wraps the server calls for the user's notifications, read with the same lenient readers as
    /// ZeitService.
    /// </summary>
    public class NotificationService
    {
        private readonly ApiService _api;
        public NotificationService(ApiService api) { _api = api; }

        /// <summary>
        /// Never throws: the poll timer calls it outside any try, so a failed call gives 0.
        /// </summary>
        public async Task<int> GetUnreadCountAsync()
        {
            try
            {
                var root = await _api.CallAsync("notifications.unreadCount", new Dictionary<string, object?>());
                return root.GetIntOrDefault("count");
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Newest first, as the server sends them. Any root other than an array gives an empty list.
        /// </summary>
        public async Task<List<NotificationItem>> GetListAsync(int limit)
        {
            var root = await _api.CallAsync("notifications.list", new Dictionary<string, object?>
            {
                ["limit"] = limit,
            });
            var list = new List<NotificationItem>();
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in root.EnumerateArray())
                {
                    list.Add(new NotificationItem
                    {
                        Id = e.GetStringOrNull("id") ?? "",
                        Title = e.GetStringOrNull("title") ?? "",
                        Body = e.GetStringOrNull("body"),
                        Context = e.GetStringOrNull("context"),
                        IsRead = e.TryGetProperty("isRead", out var r) && r.ValueKind == JsonValueKind.True,
                    });
                }
            }
            return list;
        }

        public async Task MarkReadAsync(string id)
        {
            await _api.CallAsync("notifications.markRead", new Dictionary<string, object?>
            {
                ["id"] = id,
            });
        }

        public async Task MarkAllReadAsync()
        {
            await _api.CallAsync("notifications.markAllRead", new Dictionary<string, object?>());
        }
    }
}
