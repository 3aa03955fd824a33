using System;
using System.Collections;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// App-wide login and wallet values that every scene reads: the saved token, the server address,
/// the player's id and the last balance the server confirmed.
/// </summary>
public static class RalraVikGlobals
{
    private const string AuthTokenKey = "auth_token";

    /// <summary>The saved login token. The forced return to login deletes the key, which ends the session's retries.</summary>
    public static string AuthToken
    {
        get { return PlayerPrefs.GetString(AuthTokenKey, string.Empty); }
        set { PlayerPrefs.SetString(AuthTokenKey, value ?? string.Empty); }
    }

    /// <summary>The server's HTTP address, without a trailing slash; the start sets it from its setting.</summary>
    public static string ApiBaseUrl { get; set; } = "http://127.0.0.1:5080";

    /// <summary>The player's id on the server, as the wallet reports it.</summary>
    public static string ServerPlayerId { get; set; } = string.Empty;

    /// <summary>True while a login token is saved.</summary>
    public static bool IsAuthenticated
    {
        get { return !string.IsNullOrEmpty(AuthToken); }
    }

    /// <summary>The wallet balance the server last confirmed, before any local reservation.</summary>
    public static double Balance { get; private set; }

    /// <summary>Changes with every balance write, so scenes can poll for a new balance.</summary>
    public static long BalanceRevision { get; private set; }

    public static void SetBalance(double value, bool synchronizePlayerPrefs)
    {
        Balance = value;
        BalanceRevision++;
        if (synchronizePlayerPrefs)
        {
            PlayerPrefs.SetString("points", Math.Floor(value).ToString("0", CultureInfo.InvariantCulture));
            PlayerPrefs.SetString("points_decimal", value.ToString("0.00", CultureInfo.InvariantCulture));
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Gets the balance from GET /user/wallet and hands it to the BalanceService (or keeps it here
    /// when there is none), then reports it; a failure reports its error instead.
    /// </summary>
    public static IEnumerator RefreshAuthoritativeBalance(Action<double> onBalance = null, Action<string> onError = null)
    {
        var token = AuthToken;
        if (string.IsNullOrEmpty(token))
        {
            onError?.Invoke("Not signed in");
            yield break;
        }

        using (var request = UnityWebRequest.Get(ApiBaseUrl + "/user/wallet"))
        {
            request.SetRequestHeader("Authorization", "Bearer " + token);
            request.timeout = 10;
            yield return request.SendWebRequest();

            JObject body = null;
            try { body = JObject.Parse(request.downloadHandler.text); } catch (Exception) { }
            var balance = body?["data"]?["balance"] ?? body?["balance"];
            if (request.result != UnityWebRequest.Result.Success || balance == null || balance.Type == JTokenType.Null)
            {
                onError?.Invoke(body?["message"]?.Value<string>() ?? request.error ?? "Wallet unavailable");
                yield break;
            }

            var value = balance.Value<double>();
            var playerId = body["data"]?["playerId"]?.Value<string>();
            if (!string.IsNullOrEmpty(playerId)) ServerPlayerId = playerId;
            if (BalanceService.Instance != null)
                BalanceService.Instance.ApplyAuthoritativeBalance(value, BalanceWriteSource.WalletRefresh);
            else
                SetBalance(value, synchronizePlayerPrefs: true);
            onBalance?.Invoke(value);
        }
    }
}
