// Stand-in for the Azure services AzureProvisioner calls through its IRestTransport: Azure
// Resource Manager (subscriptions, permissions, the Cognitive Services provider registration,
// accounts, model catalog and usages, resource groups, deployments, role assignments, budgets)
// and the data plane of the accounts it created.
// It answers by plain rules and remembers what was created:
//  - every call needs a bearer token issued for that service (ARM, Cognitive Services);
//  - a subscription the signed-in user does not own reads, but any write is AuthorizationFailed;
//  - the provider must be registered (POST register) before accounts and models are listed;
//  - created accounts and deployments report Succeeded from their first read after the PUT;
//  - a deployment asking for more capacity than the region's quota has left is InsufficientQuota;
//  - a role assignment repeated under another name is RoleAssignmentExists;
//  - the data plane of a created account answers 403 until the caller holds a role on the
//    account, and is then forwarded to the engine stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Providers;
using Stubs.Engines;

namespace Stubs.Azure
{
    public sealed class AzureManagementStandIn : IRestTransport
    {
        private const string Arm = "management.azure.com";
        private const string Cognitive = "https://cognitiveservices.azure.com";

        private readonly object _lock = new object();
        private readonly IRestTransport _dataPlane;
        private readonly string _dataPlaneBase;
        private readonly Dictionary<string, bool> _owner = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly List<JsonObject> _subscriptions = new List<JsonObject>();
        private readonly Dictionary<string, string> _registration = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<JsonObject> _catalog = new List<JsonObject>();
        private readonly Dictionary<string, JsonObject> _resources = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);

        /// <param name="dataPlane">Where data-plane calls of created accounts are sent on.</param>
        /// <param name="dataPlaneBase">The base that replaces the account's endpoint on the way
        /// there, e.g. the engine stand-in's http://127.0.0.1:PORT/azure.</param>
        public AzureManagementStandIn(IRestTransport dataPlane, string dataPlaneBase)
        {
            _dataPlane = dataPlane;
            _dataPlaneBase = dataPlaneBase.TrimEnd('/');
        }

        /// <summary>A subscription the signed-in user sees; only an owner may create in it.</summary>
        public void AddSubscription(string id, string name, string tenantId, bool owner)
        {
            lock (_lock)
            {
                _owner[id] = owner;
                _registration[id] = "NotRegistered";
                _subscriptions.Add(new JsonObject { ["subscriptionId"] = id, ["displayName"] = name, ["state"] = "Enabled", ["tenantId"] = tenantId });
            }
        }

        /// <summary>A model a region offers under one SKU, with that SKU's quota in the region.</summary>
        public void AddModel(string region, string name, string version, string sku, int quota)
        {
            lock (_lock)
            {
                _catalog.Add(new JsonObject
                {
                    ["region"] = region, ["name"] = name, ["version"] = version, ["sku"] = sku,
                    ["usageName"] = "OpenAI." + sku + "." + name, ["limit"] = quota,
                });
            }
        }

        /// <summary>The ids of everything created so far, in no particular order.</summary>
        public IReadOnlyList<string> Created
        {
            get { lock (_lock) { return _resources.Keys.ToList(); } }
        }

        public Task<HttpReply> Post(string url, string body, IReadOnlyDictionary<string, string> headers, CancellationToken ct)
        {
            return Send("POST", url, body, headers, ct);
        }

        public Task<HttpReply> Send(string method, string url, string body, IReadOnlyDictionary<string, string> headers, CancellationToken ct)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) { return Done(0, null); }
            string auth;
            JsonObject claims = TokenClaims.Read(headers != null && headers.TryGetValue("Authorization", out auth) ? TokenClaims.BearerOf(auth) : "");
            lock (_lock)
            {
                if (uri.Host == Arm)
                {
                    if (!TokenClaims.LiveFor(claims, "https://" + Arm)) { return Error(401, "InvalidAuthenticationToken"); }
                    // AbsolutePath drops the query string, so api-version is never read. Azure
                    // Resource Manager rejects a request without it, but this stub accepts any.
                    return Management(method, uri.AbsolutePath.TrimEnd('/'), body);
                }
                JsonObject account = _resources.Values.FirstOrDefault(r => Host((string)r["properties"]?["endpoint"]) == uri.Host);
                if (account == null) { return Done(0, null); }
                if (!TokenClaims.LiveFor(claims, Cognitive)) { return Error(401, "401"); }
                string oid = (string)claims["oid"] ?? "";
                bool holdsRole = _resources.Values.Any(r => (string)r["type"] == "roleassignments"
                    && (string)r["properties"]?["scope"] == (string)account["id"] && (string)r["properties"]?["principalId"] == oid);
                if (!holdsRole) { return Error(403, "PermissionDenied"); }
            }
            return _dataPlane.Send(method, _dataPlaneBase + uri.PathAndQuery, body, headers, ct);
        }

        private Task<HttpReply> Management(string method, string path, string body)
        {
            string[] seg = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string[] low = seg.Select(s => s.ToLowerInvariant()).ToArray();
            if (low.Length == 1 && low[0] == "subscriptions") { return Done(200, List(_subscriptions)); }
            if (low.Length < 2 || low[0] != "subscriptions") { return Error(404, "NotFound"); }
            string sub = seg[1];
            bool owner;
            if (!_owner.TryGetValue(sub, out owner)) { return Error(404, "SubscriptionNotFound"); }
            string rest = string.Join("/", low.Skip(2));
            bool registered = _registration[sub] == "Registered";

            if (rest == "providers/microsoft.authorization/permissions")
            {
                var actions = owner ? new JsonArray { "*" } : new JsonArray { "*/read" };
                return Done(200, List(new[] { new JsonObject { ["actions"] = actions } }));
            }
            if (rest == "providers/microsoft.cognitiveservices")
            {
                // Registration completes between one read and the next.
                string state = _registration[sub];
                if (state == "Registering") { _registration[sub] = "Registered"; }
                return Done(200, new JsonObject { ["registrationState"] = state });
            }
            if (method != "GET" && !owner) { return Error(403, "AuthorizationFailed"); }
            if (rest == "providers/microsoft.cognitiveservices/register" && method == "POST")
            {
                if (_registration[sub] == "NotRegistered") { _registration[sub] = "Registering"; }
                return Done(200, new JsonObject { ["registrationState"] = _registration[sub] });
            }
            if (rest == "providers/microsoft.cognitiveservices/accounts")
            {
                if (!registered) { return Error(409, "MissingSubscriptionRegistration"); }
                return Done(200, List(_resources.Values.Where(r => (string)r["type"] == "accounts" && ((string)r["id"]).StartsWith(Prefix(sub), StringComparison.OrdinalIgnoreCase))));
            }
            if (low.Length == 7 && rest.StartsWith("providers/microsoft.cognitiveservices/locations/", StringComparison.Ordinal))
            {
                if (!registered) { return Error(409, "MissingSubscriptionRegistration"); }
                return low[6] == "models" ? Done(200, Models(low[5])) : low[6] == "usages" ? Done(200, Usages(low[5])) : Error(404, "NotFound");
            }
            string id = "/" + string.Join("/", seg);
            if (method == "GET")
            {
                JsonObject found;
                if (!_resources.TryGetValue(id, out found)) { return Error(404, low.Contains("deployments") ? "DeploymentNotFound" : "ResourceNotFound"); }
                // A resource being created is done by the time it is read.
                var props = found["properties"] as JsonObject;
                if (props != null && props["provisioningState"] != null) { props["provisioningState"] = "Succeeded"; }
                return Done(200, found.DeepClone());
            }
            if (method == "PUT") { return Create(sub, id, low, body); }
            // DELETE is refused here like any method other than GET and PUT. Azure Resource
            // Manager supports deleting these resources, but nothing created in this stub can be
            // removed.
            return Error(405, "MethodNotAllowed");
        }

        private Task<HttpReply> Create(string sub, string id, string[] low, string body)
        {
            JsonObject given;
            try { given = JsonNode.Parse(body ?? "{}") as JsonObject ?? new JsonObject(); }
            catch (System.Text.Json.JsonException) { return Error(400, "InvalidRequestContent"); }
            string type = low[low.Length - 2];
            string parent = id.Substring(0, id.LastIndexOf('/', id.LastIndexOf('/') - 1));
            var props = given["properties"] as JsonObject ?? new JsonObject();
            var made = new JsonObject { ["id"] = id, ["name"] = id.Substring(id.LastIndexOf('/') + 1), ["type"] = type };
            switch (type)
            {
                case "resourcegroups":
                    made["location"] = (string)given["location"] ?? "";
                    break;
                case "accounts":
                    if (!_resources.ContainsKey(parent.Substring(0, parent.LastIndexOf("/providers/", StringComparison.OrdinalIgnoreCase)))) { return Error(404, "ResourceGroupNotFound"); }
                    made["location"] = (string)given["location"] ?? "";
                    made["kind"] = (string)given["kind"] ?? "";
                    made["tags"] = given["tags"]?.DeepClone() ?? new JsonObject();
                    // Each account gets an openai.azure.com endpoint from its custom subdomain, or
                    // else its name, whatever its kind. In Azure a non-OpenAI kind gets a
                    // cognitiveservices.azure.com endpoint, and an account without a custom
                    // subdomain gets a regional one.
                    made["properties"] = new JsonObject
                    {
                        ["endpoint"] = "https://" + ((string)props["customSubDomainName"] ?? made["name"].ToString()).ToLowerInvariant() + ".openai.azure.com/",
                        ["provisioningState"] = "Accepted",
                    };
                    break;
                case "deployments":
                    JsonObject account;
                    if (!_resources.TryGetValue(parent, out account)) { return Error(404, "ResourceNotFound"); }
                    string model = (string)props["model"]?["name"] ?? "";
                    string sku = (string)given["sku"]?["name"] ?? "";
                    int capacity = (int?)given["sku"]?["capacity"] ?? 0;
                    string region = (string)account["location"];
                    JsonObject offer = _catalog.FirstOrDefault(m => (string)m["region"] == region && (string)m["name"] == model && (string)m["sku"] == sku);
                    if (offer == null) { return Error(400, "DeploymentModelNotSupported"); }
                    if (capacity > (int)offer["limit"] - Used(region, (string)offer["usageName"])) { return Error(400, "InsufficientQuota"); }
                    made["sku"] = given["sku"].DeepClone();
                    made["properties"] = new JsonObject { ["model"] = props["model"]?.DeepClone(), ["provisioningState"] = "Creating", ["region"] = region, ["usageName"] = (string)offer["usageName"] };
                    break;
                case "roleassignments":
                    // Azure requires a role assignment's name to be a GUID and checks that the
                    // principal and role definition exist. This stub takes any name and any ids.
                    string scope = parent.Substring(0, parent.LastIndexOf("/providers/", StringComparison.OrdinalIgnoreCase));
                    string principal = (string)props["principalId"] ?? "";
                    string role = (string)props["roleDefinitionId"] ?? "";
                    if (_resources.Values.Any(r => (string)r["type"] == "roleassignments" && (string)r["id"] != id && (string)r["properties"]["scope"] == scope
                        && (string)r["properties"]["principalId"] == principal && (string)r["properties"]["roleDefinitionId"] == role))
                    {
                        return Error(409, "RoleAssignmentExists");
                    }
                    made["properties"] = new JsonObject { ["scope"] = scope, ["principalId"] = principal, ["roleDefinitionId"] = role };
                    break;
                default:
                    made["properties"] = props.DeepClone();
                    break;
            }
            bool existed = _resources.ContainsKey(id);
            _resources[id] = made;
            return Done(existed ? 200 : 201, made.DeepClone());
        }

        private JsonObject Models(string region)
        {
            var value = new JsonArray();
            foreach (var m in _catalog.Where(c => (string)c["region"] == region))
            {
                value.Add(new JsonObject
                {
                    ["kind"] = "OpenAI",
                    ["model"] = new JsonObject
                    {
                        ["format"] = "OpenAI", ["name"] = (string)m["name"], ["version"] = (string)m["version"],
                        ["skus"] = new JsonArray { new JsonObject { ["name"] = (string)m["sku"], ["usageName"] = (string)m["usageName"] } },
                    },
                });
            }
            return new JsonObject { ["value"] = value };
        }

        private JsonObject Usages(string region)
        {
            var value = new JsonArray();
            foreach (var m in _catalog.Where(c => (string)c["region"] == region))
            {
                string usage = (string)m["usageName"];
                value.Add(new JsonObject { ["name"] = new JsonObject { ["value"] = usage }, ["currentValue"] = Used(region, usage), ["limit"] = (int)m["limit"] });
            }
            return new JsonObject { ["value"] = value };
        }

        // The capacity the deployments made in a region already hold under one usage name.
        private int Used(string region, string usageName)
        {
            return _resources.Values.Where(r => (string)r["type"] == "deployments" && (string)r["properties"]?["region"] == region
                && (string)r["properties"]?["usageName"] == usageName).Sum(r => (int?)r["sku"]?["capacity"] ?? 0);
        }

        private static string Prefix(string sub)
        {
            return "/subscriptions/" + sub + "/";
        }

        private static JsonObject List(IEnumerable<JsonObject> items)
        {
            var value = new JsonArray();
            foreach (var item in items) { value.Add(item.DeepClone()); }
            return new JsonObject { ["value"] = value };
        }

        private static string Host(string endpoint)
        {
            Uri uri;
            return Uri.TryCreate(endpoint ?? "", UriKind.Absolute, out uri) ? uri.Host : "";
        }

        private static Task<HttpReply> Error(int status, string code)
        {
            return Done(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = code } });
        }

        /// <summary>A null body is a request that found no server: a transport error.</summary>
        private static Task<HttpReply> Done(int status, JsonNode body)
        {
            return Task.FromResult(body == null ? new HttpReply(0, "", true) : new HttpReply(status, body.ToJsonString(), false));
        }
    }
}
