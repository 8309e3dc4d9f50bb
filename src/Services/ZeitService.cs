/*
 * Wraps ApiService calls for time tracking and turns each JSON reply into the model types by hand.
 * Every method sends one named call through CallAsync and reads the reply with the
 * JsonElementExtensions helpers, which return null or a default for missing or wrongly typed
 * properties, so a partial reply yields partly empty objects. List methods expect a JSON array as
 * the root and return an empty list otherwise. Only GetOrgModusAsync catches exceptions; in the
 * other methods, failures from CallAsync reach the caller. The service holds no state besides the
 * injected ApiService.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ValneVik.Zeit.Models;

namespace ValneVik.Zeit.Services
{
    public class ZeitService
    {
        private readonly ApiService _api;
        /// <summary>
        /// The injected ApiService is kept for the service's lifetime, and every method sends its
        /// call through it.
        /// </summary>
        public ZeitService(ApiService api) { _api = api; }

        /// <summary>
        /// Calls "me" with null arguments, whereas the other calls send an empty or filled
        /// dictionary. It copies three string fields, each null if absent or not a string.
        /// </summary>
        public async Task<MeResult> GetMeAsync()
        {
            var root = await _api.CallAsync("me", null);
            return new MeResult
            {
                Id = root.GetStringOrNull("id"),
                Name = root.GetStringOrNull("name"),
                Email = root.GetStringOrNull("email"),
            };
        }

        public async Task<ZeitStatus> GetStatusAsync()
        {
            // One zeit.status call supplies everything. The running object, the today array and
            // the totals are read independently, so a reply that lacks one part still returns the
            // others.
            var root = await _api.CallAsync("zeit.status", new Dictionary<string, object?>());

            RunningEntry? running = null;
            // A missing running property and an explicit JSON null both leave Running null. Any
            // other value is read as an object.
            if (root.TryGetProperty("running", out var runEl) && runEl.ValueKind != JsonValueKind.Null)
            {
                // The order number is read from the all-lower-case key "auftragsnummer"; the other
                // fields use their camelCase keys.
                running = new RunningEntry
                {
                    Id = runEl.GetStringOrNull("id") ?? "",
                    ProjectId = runEl.GetStringOrNull("projectId"),
                    OrgId = runEl.GetStringOrNull("orgId"),
                    ProjectName = runEl.GetStringOrNull("projectName"),
                    OrgName = runEl.GetStringOrNull("orgName"),
                    AuftragNummer = runEl.GetStringOrNull("auftragsnummer"),
                    AuftragTitel = runEl.GetStringOrNull("auftragTitel"),
                    AuftragKundeName = runEl.GetStringOrNull("auftragKundeName"),
                    Beginn = runEl.GetStringOrNull("beginn") ?? "",
                    Typ = runEl.GetStringOrNull("typ") ?? "arbeit",
                    Datum = runEl.GetStringOrNull("datum"),
                    Taetigkeit = runEl.GetStringOrNull("taetigkeit"),
                    FahrtVon = runEl.GetStringOrNull("fahrtVon"),
                    FahrtNach = runEl.GetStringOrNull("fahrtNach"),
                };
            }

            var today = new List<TodayEntry>();
            // Only an array is enumerated. A missing or non-array today gives an empty list, not
            // null.
            if (root.TryGetProperty("today", out var todayEl) && todayEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in todayEl.EnumerateArray())
                {
                    // Id and Typ fall back to "" and PauseMinuten to 0. Beginn, Ende and
                    // DauerMinuten stay null when absent, so an entry without an end time keeps
                    // Ende null.
                    today.Add(new TodayEntry
                    {
                        Id = e.GetStringOrNull("id") ?? "",
                        ProjectId = e.GetStringOrNull("projectId"),
                        OrgId = e.GetStringOrNull("orgId"),
                        ProjectName = e.GetStringOrNull("projectName"),
                        OrgName = e.GetStringOrNull("orgName"),
                        AuftragNummer = e.GetStringOrNull("auftragsnummer"),
                        AuftragTitel = e.GetStringOrNull("auftragTitel"),
                        AuftragKundeName = e.GetStringOrNull("auftragKundeName"),
                        Typ = e.GetStringOrNull("typ") ?? "",
                        Beginn = e.GetStringOrNull("beginn"),
                        Ende = e.GetStringOrNull("ende"),
                        PauseMinuten = e.GetIntOrDefault("pauseMinuten"),
                        DauerMinuten = e.GetIntOrNull("dauerMinuten"),
                        Status = e.GetStringOrNull("status"),
                        Taetigkeit = e.GetStringOrNull("taetigkeit"),
                        FahrtVon = e.GetStringOrNull("fahrtVon"),
                        FahrtNach = e.GetStringOrNull("fahrtNach"),
                        Notiz = e.GetStringOrNull("notiz"),
                    });
                }
            }

            // The totals are taken from the server as sent, not summed from Today. Each is 0 when
            // missing or not a number.
            return new ZeitStatus
            {
                Running = running,
                Today = today,
                TotalMinutes = root.GetIntOrDefault("totalMinutes"),
                TotalPause = root.GetIntOrDefault("totalPause"),
                ServerTime = root.GetStringOrNull("serverTime"),
            };
        }

        public async Task<StempelResult> StempelnAsync(
            string action, string? typ = null, string? projectId = null, string? auftragId = null,
            string? orgId = null, string? taetigkeit = null, string? sonstigesArt = null,
            string? fahrtVon = null, string? fahrtNach = null, double? fahrstrecke = null,
            string? kostenstelle = null, string? notiz = null, double? latitude = null, double? longitude = null)
        {
            // action is always sent. Every other argument is added below only when it is non-null,
            // so an omitted parameter leaves its key out entirely instead of sending null.
            var args = new Dictionary<string, object?>
            {
                ["action"] = action,
            };
            if (typ != null) args["typ"] = typ;
            if (projectId != null) args["projectId"] = projectId;
            if (auftragId != null) args["auftragId"] = auftragId;
            if (orgId != null) args["orgId"] = orgId;
            if (taetigkeit != null) args["taetigkeit"] = taetigkeit;
            if (sonstigesArt != null) args["sonstigesArt"] = sonstigesArt;
            if (fahrtVon != null) args["fahrtVon"] = fahrtVon;
            if (fahrtNach != null) args["fahrtNach"] = fahrtNach;
            if (fahrstrecke != null) args["fahrstrecke"] = fahrstrecke.Value;
            if (kostenstelle != null) args["kostenstelle"] = kostenstelle;
            if (notiz != null) args["notiz"] = notiz;
            // latitude and longitude are added independently, so one can be sent without the
            // other.
            if (latitude.HasValue) args["latitude"] = latitude.Value;
            if (longitude.HasValue) args["longitude"] = longitude.Value;

            var root = await _api.CallAsync("zeit.stempeln", args);

            // Warnings stay null unless the reply holds an array. Non-string elements are skipped;
            // for example, ["Pause fehlt", 3, null] yields one warning.
            List<string>? warnings = null;
            if (root.TryGetProperty("warnings", out var warnEl) && warnEl.ValueKind == JsonValueKind.Array)
            {
                warnings = new List<string>();
                foreach (var w in warnEl.EnumerateArray())
                {
                    if (w.ValueKind == JsonValueKind.String)
                    {
                        var s = w.GetString();
                        if (s != null) warnings.Add(s);
                    }
                }
            }

            // Started has three states. It is true or false only for a JSON boolean; a missing key
            // or any other kind, such as null or the string "true", leaves it null.
            bool? started = null;
            if (root.TryGetProperty("started", out var startEl))
            {
                if (startEl.ValueKind == JsonValueKind.True) started = true;
                else if (startEl.ValueKind == JsonValueKind.False) started = false;
            }

            // Ok is false when the ok property is missing. An empty warnings array is reported as
            // null, so callers only need a null check.
            return new StempelResult
            {
                Ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean(),
                Id = root.GetStringOrNull("id"),
                Message = root.GetStringOrNull("message"),
                Error = root.GetStringOrNull("error"),
                GeofenceWarning = root.GetStringOrNull("geofenceWarning"),
                Started = started,
                Warnings = warnings?.Count > 0 ? warnings : null,
            };
        }

        /// <summary>
        /// Reads two mode flags with opposite defaults: bau is true unless the server sends exactly
        /// false, and handwerker is false unless it sends exactly true. For example, {"bau": null}
        /// gives (true, false), and {"bau": false, "handwerker": true} gives (false, true).
        /// </summary>
        public async Task<(bool bau, bool handwerker)> GetOrgModusAsync()
        {
            // Any exception, including a failed call or a reply that is not an object, is caught
            // and returns (true, false). An empty object reply gives the same result.
            try
            {
                var root = await _api.CallAsync("org_settings.modus", new Dictionary<string, object?>());
                bool bau = !root.TryGetProperty("bau", out var bauVal) || bauVal.ValueKind != JsonValueKind.False;
                bool han = root.TryGetProperty("handwerker", out var hanVal) && hanVal.ValueKind == JsonValueKind.True;
                return (bau, han);
            }
            catch
            {
                return (true, false); // sichere Standardwerte
            }
        }

        /// <summary>
        /// Maps each element of the array reply to an AuftragOption. Id falls back to "", SollMin
        /// stays null when absent, and IstMin defaults to 0.
        /// </summary>
        public async Task<List<AuftragOption>> GetAuftraegeAsync()
        {
            var root = await _api.CallAsync("zeit.auftraegeForUser", new Dictionary<string, object?>());
            var list = new List<AuftragOption>();
            // A root that is not an array, such as an object or null, returns an empty list rather
            // than failing.
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in root.EnumerateArray())
                {
                    list.Add(new AuftragOption
                    {
                        Id = e.GetStringOrNull("id") ?? "",
                        Auftragsnummer = e.GetStringOrNull("auftragsnummer"),
                        Titel = e.GetStringOrNull("titel"),
                        Status = e.GetStringOrNull("status"),
                        KundeName = e.GetStringOrNull("kundeName"),
                        SollMin = e.GetIntOrNull("sollMin"),
                        IstMin = e.GetIntOrDefault("istMin"),
                        GeplantStart = e.GetStringOrNull("geplantStart"),
                        GeplantEnde = e.GetStringOrNull("geplantEnde"),
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Fetches one user's entries for one date. datum and userId are passed through as given,
        /// so their format is whatever the server accepts.
        /// </summary>
        public async Task<List<TodayEntry>> GetEntriesAsync(string datum, string userId)
        {
            var root = await _api.CallAsync("zeit.eintraege", new Dictionary<string, object?>
            {
                ["datum"] = datum,
                ["userId"] = userId,
            });
            var list = new List<TodayEntry>();
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in root.EnumerateArray())
                {
                    // Uses the same field mapping as the today list in GetStatusAsync, and also
                    // reads fahrstrecke as a double that stays null when missing.
                    list.Add(new TodayEntry
                    {
                        Id = e.GetStringOrNull("id") ?? "",
                        ProjectId = e.GetStringOrNull("projectId"),
                        OrgId = e.GetStringOrNull("orgId"),
                        ProjectName = e.GetStringOrNull("projectName"),
                        OrgName = e.GetStringOrNull("orgName"),
                        AuftragNummer = e.GetStringOrNull("auftragsnummer"),
                        AuftragTitel = e.GetStringOrNull("auftragTitel"),
                        AuftragKundeName = e.GetStringOrNull("auftragKundeName"),
                        Typ = e.GetStringOrNull("typ") ?? "",
                        Beginn = e.GetStringOrNull("beginn"),
                        Ende = e.GetStringOrNull("ende"),
                        PauseMinuten = e.GetIntOrDefault("pauseMinuten"),
                        DauerMinuten = e.GetIntOrNull("dauerMinuten"),
                        Status = e.GetStringOrNull("status"),
                        Taetigkeit = e.GetStringOrNull("taetigkeit"),
                        FahrtVon = e.GetStringOrNull("fahrtVon"),
                        FahrtNach = e.GetStringOrNull("fahrtNach"),
                        Fahrstrecke = e.GetDoubleOrNull("fahrstrecke"),
                        Notiz = e.GetStringOrNull("notiz"),
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Id and Name fall back to "", so they are not null in the list; ProjectNumber and City
        /// stay null when absent.
        /// </summary>
        public async Task<List<ZeitProject>> GetProjectsAsync()
        {
            var root = await _api.CallAsync("zeit.projects", new Dictionary<string, object?>());
            var list = new List<ZeitProject>();
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in root.EnumerateArray())
                {
                    list.Add(new ZeitProject
                    {
                        Id = e.GetStringOrNull("id") ?? "",
                        Name = e.GetStringOrNull("name") ?? "",
                        ProjectNumber = e.GetStringOrNull("projectNumber"),
                        City = e.GetStringOrNull("city"),
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the units as a flat list in reply order; nothing here links children to parents.
        /// </summary>
        public async Task<List<OrgUnit>> GetOrgUnitsAsync()
        {
            var root = await _api.CallAsync("zeit.orgUnits", new Dictionary<string, object?>());
            var list = new List<OrgUnit>();
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in root.EnumerateArray())
                {
                    list.Add(new OrgUnit
                    {
                        Id = e.GetStringOrNull("id") ?? "",
                        ParentId = e.GetStringOrNull("parentId"),
                        Name = e.GetStringOrNull("name") ?? "",
                        FullName = e.GetStringOrNull("fullName"),
                        City = e.GetStringOrNull("city"),
                        Type = e.GetStringOrNull("type"),
                        OrgType = e.GetIntOrNull("orgType"),
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Saves an entry for the current local date with the given typ and status "offen". The
        /// reply is discarded, so only an exception from CallAsync signals failure.
        /// </summary>
        public async Task MarkAbsenceAsync(string typ, string userId)
        {
            await _api.CallAsync("zeit.save", new Dictionary<string, object?>
            {
                ["userId"] = userId,
                ["datum"] = System.DateTime.Now.ToString("yyyy-MM-dd"),
                ["typ"] = typ,
                ["status"] = "offen",
            });
        }
    }

    /// <summary>
    /// Lenient readers: each returns its fallback when the property is missing or has another JSON
    /// kind. TryGetProperty itself throws InvalidOperationException when el is not an object, for
    /// example an array element that is a plain number.
    /// </summary>
    internal static class JsonElementExtensions
    {
        /// <summary>
        /// Only a JSON string counts: a number such as 42, or true, gives null rather than "42".
        /// </summary>
        public static string? GetStringOrNull(this JsonElement el, string prop)
        {
            if (el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString();
            return null;
        }

        /// <summary>
        /// A missing or non-number value gives def, which is 0 unless passed. A number that does
        /// not fit Int32, such as 1.5 or 3000000000, makes GetInt32 throw FormatException instead.
        /// </summary>
        public static int GetIntOrDefault(this JsonElement el, string prop, int def = 0)
        {
            if (el.TryGetProperty(prop, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number) return v.GetInt32();
            }
            return def;
        }

        /// <summary>
        /// Same rules as GetIntOrDefault but returns null, so callers can tell an absent value from
        /// 0.
        /// </summary>
        public static int? GetIntOrNull(this JsonElement el, string prop)
        {
            if (el.TryGetProperty(prop, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number) return v.GetInt32();
            }
            return null;
        }
        /// <summary>
        /// Accepts any JSON number, integers included; for example, 12 becomes 12.0.
        /// </summary>
        public static double? GetDoubleOrNull(this JsonElement el, string prop)
        {
            if (el.TryGetProperty(prop, out var v))
                if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
            return null;
        }
    }
}
