// Stands in for the cloud backend's sign-in service (a plain stand-in): accounts registered with
// email, password and an invite code (codes listed in <data>/invite-codes.txt, each usable once),
// sign-in, "me", password change and sub-accounts. Tokens are JWT-shaped
// (header.payload.signature, base64url, HMAC-SHA256 with a key kept in <data>/token-key) and carry
// the claims the program reads: kind (account|subaccount), role, sub, and canDownload only where the
// operator set it in downloads.json. The free trial grants nothing (no account, no balance).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInServer
{
    const string Sys = "sys";

    static byte[] TokenKey(State state)
    {
        var file = Path.Combine(state.Root, "token-key");
        lock (state.Gate)
        {
            if (!File.Exists(file)) File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(32));
            return File.ReadAllBytes(file);
        }
    }

    static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    public static string IssueToken(State state, JsonObject account, JsonObject? subaccount)
    {
        var payload = new JsonObject
        {
            ["kind"] = subaccount is null ? "account" : "subaccount",
            ["role"] = subaccount is null ? account["role"]!.GetValue<string>() : "user",
            ["sub"] = subaccount is null ? account["id"]!.GetValue<int>().ToString() : subaccount["id"]!.GetValue<int>().ToString(),
            ["aid"] = account["id"]!.GetValue<int>(),
            ["ver"] = (subaccount ?? account)["tokenVersion"]?.GetValue<int>() ?? 0,
            ["iat"] = NowSeconds(),
        };
        // Absent unless the operator set it: the program then decides by role. Sub-accounts carry their parent's.
        if (account["canDownload"]?.GetValue<bool>() is { } canDownload) payload["canDownload"] = canDownload;
        var head = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var body = Base64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var signature = Base64Url(HMACSHA256.HashData(TokenKey(state), Encoding.ASCII.GetBytes(head + "." + body)));
        return head + "." + body + "." + signature;
    }

    /// <summary>The signed-in principal of a request, or null (a 401) for a missing, forged or outdated token.</summary>
    static Principal? Authenticate(State state, HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return Verify(state, header["Bearer ".Length..].Trim());
    }

    public static Principal? Verify(State state, string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var expected = HMACSHA256.HashData(TokenKey(state), Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(expected, FromBase64Url(parts[2]))) return null;
            var payload = JsonNode.Parse(FromBase64Url(parts[1]))!.AsObject();
            var accountId = payload["aid"]!.GetValue<int>();
            var account = state.Store.Get(Sys, "accounts/" + accountId);
            if (account is null || account["enabled"]?.GetValue<bool>() == false) return null;
            if (payload["kind"]!.GetValue<string>() == "subaccount")
            {
                var sub = state.Store.Get(Sys, $"accounts/{accountId}/subaccounts/{payload["sub"]!.GetValue<string>()}");
                if (sub is null || sub["enabled"]?.GetValue<bool>() == false || sub["deleted"]?.GetValue<bool>() == true || (sub["tokenVersion"]?.GetValue<int>() ?? 0) != payload["ver"]!.GetValue<int>()) return null;
                return new(accountId, sub["id"]!.GetValue<int>(), "subaccount", "user", account["canDownload"]?.GetValue<bool>() ?? false, sub["email"]?.GetValue<string>() ?? "");
            }
            if ((account["tokenVersion"]?.GetValue<int>() ?? 0) != payload["ver"]!.GetValue<int>()) return null;
            return new(accountId, null, "account", account["role"]!.GetValue<string>(), account["canDownload"]?.GetValue<bool>() ?? false, account["email"]!.GetValue<string>());
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or NullReferenceException or InvalidOperationException)
        {
            return null;
        }
    }

    static string HashPassword(string password, string salt)
        => Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromHexString(salt), 100_000, HashAlgorithmName.SHA256, 32));

    static void SetPassword(JsonObject holder, string password)
    {
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        holder["salt"] = salt;
        holder["passwordHash"] = HashPassword(password, salt);
    }

    static bool PasswordMatches(JsonObject holder, string password)
        => holder["salt"] is { } salt && holder["passwordHash"] is { } hash
           && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(HashPassword(password, salt.GetValue<string>())), Convert.FromHexString(hash.GetValue<string>()));

    /// <summary>
    /// The site's administrators, named by the operator in roles.json ({"email": "owner"|"admin"});
    /// every other account is an ordinary user. No role that is sold (vip) is granted here. The
    /// video-download right is the operator's downloads.json ({"email": true|false}); an account
    /// without an entry has none set. Read at registration and at each sign-in.
    /// </summary>
    static JsonObject ApplyRoles(State state, JsonObject account)
    {
        var grant = OperatorEntry(state, "roles.json", account);
        account["role"] = grant is JsonValue v && v.ToString() is "owner" or "admin" ? v.ToString() : "user";
        if (OperatorEntry(state, "downloads.json", account) is JsonValue d && d.TryGetValue<bool>(out var canDownload)) account["canDownload"] = canDownload;
        else account.Remove("canDownload");
        return account;
    }

    static JsonNode? OperatorEntry(State state, string file, JsonObject account)
        => DataFile(state, file)?.FirstOrDefault(p => string.Equals(p.Key, Text(account, "email"), StringComparison.OrdinalIgnoreCase)).Value;

    static IEnumerable<JsonObject> AllAccounts(State state) => state.Store.Children(Sys, "accounts").Select(x => x.Document);

    static JsonObject? AccountByEmail(State state, string email)
        => AllAccounts(state).FirstOrDefault(a => string.Equals(a["email"]!.GetValue<string>(), email.Trim(), StringComparison.OrdinalIgnoreCase));

    static JsonObject? SubaccountByLogin(State state, string login)
        => AllAccounts(state).SelectMany(a => state.Store.Children(Sys, $"accounts/{a["id"]}/subaccounts").Select(x => x.Document))
            .FirstOrDefault(s => string.Equals(s["email"]?.GetValue<string>(), login.Trim(), StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(s["name"]?.GetValue<string>(), login.Trim(), StringComparison.Ordinal));

    /// <summary>Invite codes the operator listed; at first start one random code is written there.</summary>
    static HashSet<string> InviteCodes(State state)
    {
        lock (state.Gate)
        {
            if (!File.Exists(state.InviteFile))
                File.WriteAllText(state.InviteFile, Convert.ToHexString(RandomNumberGenerator.GetBytes(4)) + "\n");
            return File.ReadAllLines(state.InviteFile).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static JsonObject AccountInfo(JsonObject account, State state) => new()
    {
        ["id"] = account["id"]!.GetValue<int>(),
        ["email"] = account["email"]!.GetValue<string>(),
        ["displayName"] = account["displayName"]?.GetValue<string>() ?? "",
        ["role"] = account["role"]!.GetValue<string>(),
        ["balanceCent"] = Balance(state, account["id"]!.GetValue<int>()),
        ["balanceDisplay"] = Yuan(Balance(state, account["id"]!.GetValue<int>())),
        ["canDownload"] = account["canDownload"]?.DeepClone(),
        ["qianchuan"] = account["qianchuan"]?.GetValue<bool>() ?? false,
        ["enabled"] = account["enabled"]?.GetValue<bool>() ?? true,
        ["createdAt"] = account["createdAt"]?.GetValue<long>() ?? 0,
    };

    public static JsonObject SubaccountInfo(JsonObject sub, State state)
    {
        var quota = sub["quotaCent"]?.GetValue<int>() ?? 0;
        var spent = Spent(state, sub["accountId"]!.GetValue<int>(), sub["id"]!.GetValue<int>());
        return new()
        {
            ["id"] = sub["id"]!.GetValue<int>(),
            ["name"] = sub["name"]?.GetValue<string>() ?? "",
            ["email"] = sub["email"]?.GetValue<string>() ?? "",
            ["hasPassword"] = sub["passwordHash"] is not null,
            ["quotaCent"] = quota,
            ["spentCent"] = spent,
            ["reservedCent"] = 0,
            ["remainingCent"] = quota > 0 ? Math.Max(0, quota - spent) : null,
            ["enabled"] = sub["enabled"]?.GetValue<bool>() ?? true,
            ["createdAt"] = sub["createdAt"]?.GetValue<long>() ?? 0,
            ["qianchuan"] = sub["qianchuan"]?.GetValue<bool>() ?? false,
            ["garmentManageAll"] = sub["garmentManageAll"]?.GetValue<bool>() ?? false,
            ["canDownload"] = sub["canDownload"]?.GetValue<bool>() ?? false,
        };
    }

    static JsonObject LoginAnswer(State state, JsonObject account, JsonObject? sub) => new()
    {
        ["token"] = IssueToken(state, account, sub),
        ["kind"] = sub is null ? "account" : "subaccount",
        ["account"] = AccountInfo(account, state),
        ["subaccount"] = sub is null ? null : SubaccountInfo(sub, state),
    };

    static void AccountRoutes(List<Route> list, State state)
    {
        Add(list, "POST", "/cloud/auth/register", false, async c =>
        {
            var body = await c.JsonAsync();
            var email = (Text(body, "email") ?? "").Trim();
            var password = Text(body, "password") ?? "";
            var invite = (Text(body, "inviteCode") ?? Text(body, "invite_code") ?? Text(body, "invite") ?? "").Trim();
            if (!email.Contains('@') || email.Length > 200) return Detail(400, "请输入有效的邮箱。");
            if (password.Length < 6) return Detail(400, "密码至少 6 位。");
            lock (state.Gate)
            {
                if (!InviteCodes(state).Contains(invite)) return Detail(400, "邀请码无效。");
                if (state.Store.Get(Sys, "invites/" + invite.ToUpperInvariant()) is not null) return Detail(400, "邀请码已被使用。");
                if (AccountByEmail(state, email) is not null) return Detail(409, "该邮箱已注册，请直接登录。");
                var id = AllAccounts(state).Select(a => a["id"]!.GetValue<int>()).DefaultIfEmpty(0).Max() + 1;
                var account = new JsonObject
                {
                    ["id"] = id, ["email"] = email, ["displayName"] = Text(body, "displayName") ?? Text(body, "display_name") ?? email.Split('@')[0],
                    ["role"] = "user", ["qianchuan"] = false, ["enabled"] = true,
                    ["createdAt"] = NowSeconds(), ["inviteCode"] = invite, ["tokenVersion"] = 0,
                };
                SetPassword(account, password);
                ApplyRoles(state, account);
                state.Store.Put(Sys, "accounts/" + id, account);
                state.Store.Put(Sys, "invites/" + invite.ToUpperInvariant(), new JsonObject { ["usedBy"] = id, ["at"] = NowSeconds() });
                return Json(LoginAnswer(state, account, null));
            }
        });
        Add(list, "POST", "/cloud/auth/login", false, async c =>
        {
            var body = await c.JsonAsync();
            var login = (Text(body, "email") ?? Text(body, "login") ?? Text(body, "username") ?? "").Trim();
            var password = Text(body, "password") ?? "";
            if (AccountByEmail(state, login) is { } account && PasswordMatches(account, password))
            {
                if (account["enabled"]?.GetValue<bool>() == false) return Detail(403, "账号已停用。");
                state.Store.Put(Sys, "accounts/" + account["id"], ApplyRoles(state, account));
                return Json(LoginAnswer(state, account, null));
            }
            if (SubaccountByLogin(state, login) is { } sub && PasswordMatches(sub, password))
            {
                if (sub["enabled"]?.GetValue<bool>() == false || sub["deleted"]?.GetValue<bool>() == true) return Detail(403, "子账号已停用。");
                return Json(LoginAnswer(state, state.Store.Get(Sys, "accounts/" + sub["accountId"])!, sub));
            }
            return Detail(400, "邮箱或密码不正确。");  // not 401: that would end the session (CloudSessionHandler)
        });
        // The free trial grants nothing here: no account, no balance (sign up with an invite code).
        Add(list, "POST", "/cloud/auth/free-trial", false, c => Task.FromResult(Detail(403, "当前没有开放试用，请使用邀请码注册。")));
        Add(list, "GET", "/cloud/auth/me", true, c =>
        {
            var u = c.User!;
            var account = state.Store.Get(Sys, "accounts/" + u.AccountId)!;
            var sub = u.SubaccountId is { } sid ? SubaccountInfo(state.Store.Get(Sys, $"accounts/{u.AccountId}/subaccounts/{sid}")!, state) : null;
            return Task.FromResult(Json(new JsonObject { ["account"] = AccountInfo(account, state), ["subaccount"] = sub }));
        });
        // The signed-in principal in sub-account shape (a main account as itself, quota 0), its email and the balance.
        Add(list, "GET", "/cloud/auth/verify", true, c =>
        {
            var u = c.User!;
            var account = state.Store.Get(Sys, "accounts/" + u.AccountId)!;
            JsonObject sub;
            if (u.SubaccountId is { } sid) sub = SubaccountInfo(state.Store.Get(Sys, $"accounts/{u.AccountId}/subaccounts/{sid}")!, state);
            else
            {
                sub = SubaccountInfo(new JsonObject
                {
                    ["id"] = u.AccountId, ["accountId"] = u.AccountId, ["name"] = Text(account, "displayName") ?? "", ["email"] = u.Email, ["passwordHash"] = "x",
                    ["quotaCent"] = 0, ["enabled"] = true, ["createdAt"] = account["createdAt"]?.GetValue<long>() ?? 0,
                    ["qianchuan"] = account["qianchuan"]?.GetValue<bool>() ?? false, ["garmentManageAll"] = true,
                }, state);
                sub["spentCent"] = Usage(state, u.AccountId).Where(x => Text(x, "status") == "settled").Sum(x => x["amountCent"]!.GetValue<int>());
            }
            return Task.FromResult(Json(new JsonObject { ["subaccount"] = sub, ["email"] = u.Email, ["balanceCent"] = Balance(state, u.AccountId) }));
        });
        Add(list, "POST", "/cloud/auth/password", true, async c =>
        {
            var body = await c.JsonAsync();
            var u = c.User!;
            var path = u.SubaccountId is { } sid ? $"accounts/{u.AccountId}/subaccounts/{sid}" : "accounts/" + u.AccountId;
            var holder = state.Store.Get(Sys, path)!;
            if (!PasswordMatches(holder, Text(body, "oldPassword") ?? "")) return Detail(400, "原密码不正确。");
            var next = Text(body, "newPassword") ?? "";
            if (next.Length < 6) return Detail(400, "新密码至少 6 位。");
            SetPassword(holder, next);
            state.Store.Put(Sys, path, holder);
            if (u.SubaccountId is { } own) Audit(state, u.AccountId, own, "password");
            return Json(new JsonObject());
        });

        // Sub-accounts: only the main account (kind account) manages them; deletion is undone by restore.
        Add(list, "POST", "/cloud/subaccounts", true, async c =>
        {
            if (c.User!.Kind != "account") return Detail(403, "只有主账号可以管理子账号。");
            var body = await c.JsonAsync();
            var name = (Text(body, "name") ?? "").Trim();
            if (name.Length == 0) return Detail(400, "请填写子账号名称。");
            lock (state.Gate)
            {
                var email = Text(body, "email")?.Trim();
                if (!string.IsNullOrEmpty(email) && (AccountByEmail(state, email) is not null || SubaccountByLogin(state, email) is not null)) return Detail(409, "该邮箱已被使用。");
                var id = AllAccounts(state).SelectMany(a => state.Store.Children(Sys, $"accounts/{a["id"]}/subaccounts"))
                    .Select(x => x.Document["id"]!.GetValue<int>()).DefaultIfEmpty(0).Max() + 1;
                var sub = new JsonObject
                {
                    ["id"] = id, ["accountId"] = c.User.AccountId, ["name"] = name, ["email"] = email ?? "",
                    ["quotaCent"] = body["quotaCent"]?.GetValue<int>() ?? 0, ["enabled"] = true, ["deleted"] = false, ["createdAt"] = NowSeconds(),
                    ["qianchuan"] = false, ["garmentManageAll"] = false, ["tokenVersion"] = 0,
                };
                if (Text(body, "password") is { } password) SetPassword(sub, password);
                state.Store.Put(Sys, $"accounts/{c.User.AccountId}/subaccounts/{id}", sub);
                Audit(state, c.User.AccountId, id, "create");
                return Json(new JsonObject { ["subaccount"] = SubaccountInfo(sub, state) });
            }
        });
        Add(list, "PATCH", "/cloud/subaccounts/{id}", true, async c =>
        {
            if (OwnSubaccount(state, c) is not { } sub) return Detail(404, "子账号不存在。");
            var body = await c.JsonAsync();
            foreach (var key in new[] { "name", "quotaCent", "enabled", "garmentManageAll" })
                if (body[key] is { } value) { sub[key] = value.DeepClone(); Audit(state, c.User!.AccountId, sub["id"]!.GetValue<int>(), key switch { "name" => "rename", "quotaCent" => "quota", "garmentManageAll" => "garment", _ => key }); }
            if (body["enabled"]?.GetValue<bool>() == false) sub["tokenVersion"] = (sub["tokenVersion"]?.GetValue<int>() ?? 0) + 1;
            state.Store.Put(Sys, $"accounts/{c.User!.AccountId}/subaccounts/{c["id"]}", sub);
            return Json(new JsonObject { ["subaccount"] = SubaccountInfo(sub, state) });
        });
        Add(list, "POST", "/cloud/subaccounts/{id}/credentials", true, async c =>
        {
            if (OwnSubaccount(state, c) is not { } sub) return Detail(404, "子账号不存在。");
            var body = await c.JsonAsync();
            var email = Text(body, "email")?.Trim() ?? "";
            lock (state.Gate)
            {
                if (email.Length > 0 && !string.Equals(email, Text(sub, "email"), StringComparison.OrdinalIgnoreCase)
                    && (AccountByEmail(state, email) is not null || SubaccountByLogin(state, email) is not null)) return Detail(409, "该邮箱已被使用。");
                sub["email"] = email;
                if (Text(body, "password") is { Length: > 0 } password)
                {
                    if (password.Length < 6) return Detail(400, "密码至少 6 位。");
                    SetPassword(sub, password);
                    sub["tokenVersion"] = (sub["tokenVersion"]?.GetValue<int>() ?? 0) + 1;
                }
                state.Store.Put(Sys, $"accounts/{c.User!.AccountId}/subaccounts/{c["id"]}", sub);
                Audit(state, c.User.AccountId, sub["id"]!.GetValue<int>(), Text(body, "password") is { Length: > 0 } ? "password" : "email");
                return Json(new JsonObject());
            }
        });
        foreach (var (method, pattern, deleted) in new[] { ("DELETE", "/cloud/subaccounts/{id}", true), ("POST", "/cloud/subaccounts/{id}/restore", false) })
        {
            var d = deleted;
            Add(list, method, pattern, true, c =>
            {
                if (OwnSubaccount(state, c) is not { } sub) return Task.FromResult(Detail(404, "子账号不存在。"));
                sub["deleted"] = d;
                sub["tokenVersion"] = (sub["tokenVersion"]?.GetValue<int>() ?? 0) + 1;
                state.Store.Put(Sys, $"accounts/{c.User!.AccountId}/subaccounts/{c["id"]}", sub);
                Audit(state, c.User.AccountId, sub["id"]!.GetValue<int>(), d ? "delete" : "restore");
                return Task.FromResult(Json(new JsonObject()));
            });
        }
    }
}
