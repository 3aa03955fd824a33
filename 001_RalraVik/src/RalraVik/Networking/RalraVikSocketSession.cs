/*
 * Keeps one authenticated Socket.IO session alive across scene loads and lets at most one game at
 * a time be registered on it. A half-second poll in Update follows the active SocketIOComponent:
 * when it changes, all handlers move from the old transport to the new one and the auth and
 * registration flags are reset. Authentication must succeed before a game can be registered, and
 * registration must be acknowledged before commands are sent. The session, scene, transport and
 * subscription code all share CurrentGameId, SessionId and the in-flight flags. Game-scoped
 * subscriptions are stored in a dictionary so they can be re-attached to each new transport and
 * removed together per game.
 */
using SocketIO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RalraVik.Networking
{
    /// <summary>
    /// App-scoped, authenticated socket session shared by every scene.
    /// Global authentication is reused across scenes; each game is registered and
    /// deregistered with its current SocketIO.SocketIOComponent instance.
    /// </summary>
    public sealed class RalraVikSocketSession : MonoBehaviour
    {
        /// <summary>
        /// Sent as protocolVersion in the authentication envelope and in every envelope built by
        /// EmitEnvelope.
        /// </summary>
        public const int ProtocolVersion = 2;
        public const string SessionAuthenticateEvent = "session:authenticate";
        public const string SessionAuthenticatedEvent = "session:authenticated";
        /// <summary>
        /// The three ack names also give the outgoing request names: removing ":ack" from
        /// "game:register:ack" gives "game:register".
        /// </summary>
        public const string GameRegisterAckEvent = "game:register:ack";
        public const string GameDeregisterAckEvent = "game:deregister:ack";
        public const string GameCommandAckEvent = "game:command:ack";
        public const string GameStateEvent = "game:state";
        public const string GameEvent = "game:event";

        /// <summary>
        /// IsBound records whether Handler is currently attached to boundTransport, so that
        /// unbinding only calls Off for handlers that were actually added.
        /// </summary>
        private sealed class ScopedSubscription
        {
            public string EventName;
            public Action<SocketIOEvent> Handler;
            public bool IsBound;
        }

        public static RalraVikSocketSession Instance { get; private set; }

        public event Action Connected;
        public event Action Disconnected;
        public event Action Authenticated;
        public event Action<string> GameRegistered;
        public event Action<string> SessionError;

        public bool IsAuthenticated { get; private set; }
        public bool IsGameRegistered { get; private set; }
        public bool IsConnected => Transport != null && Transport.IsConnected;
        public string CurrentGameId { get; private set; } = string.Empty;
        public string SessionId { get; private set; } = string.Empty;
        public SocketIOComponent Transport { get; private set; }

        /// <summary>
        /// Name of the scene that was active when the current game was registered;
        /// OnActiveSceneChanged compares against it to decide when to deregister.
        /// </summary>
        private string registeredScene;
        private bool deregistrationInFlight;
        /// <summary>
        /// Game id whose deregistration acknowledgement is expected; it stays empty when no
        /// deregistration was sent.
        /// </summary>
        private string pendingDeregistrationGameId;
        private bool registrationInFlight;
        private string lastAuthenticationToken;
        /// <summary>
        /// Transport that currently holds our handlers, kept apart from Transport so a replaced
        /// component can still be unbound.
        /// </summary>
        private SocketIOComponent boundTransport;
        private float nextTransportResolveAt;
        private float nextAuthenticationRetryAt;
        private float registrationStartedAt;
        /// <summary>
        /// Set once a revocation has forced a return to login, so repeated revoked events do not
        /// reload the login scene again.
        /// </summary>
        private bool sessionRevocationHandled;
        /// <summary>
        /// True while a fresh login may replace the old server session; a SESSION_REPLACED
        /// revocation with no replacement id is then ignored.
        /// </summary>
        private bool loginReplacementInFlight;
        /// <summary>
        /// Guards against handling the same connect twice; ResolveTransport and OnSocketClose reset
        /// it.
        /// </summary>
        private bool transportConnectionHandled;
        private bool authenticationInFlight;
        private float authenticationStartedAt;
        private float nextWalletRefreshAt;
        private bool walletRefreshInFlight;
        /// <summary>
        /// Keys have the form gameId:eventName:targetHash:methodToken and come from
        /// SubscriptionKey; the comparison is ordinal.
        /// </summary>
        private readonly Dictionary<string, ScopedSubscription> subscriptions =
            new Dictionary<string, ScopedSubscription>(StringComparer.Ordinal);

        /// <summary>
        /// Runs after the first scene loads, so a session exists even when no scene contains one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CreateRuntimeSession()
        {
            if (Instance != null)
            {
                return;
            }

            var session = new GameObject("RalraVikSocketSession");
            session.AddComponent<RalraVikSocketSession>();
            DontDestroyOnLoad(session);
        }

        private void Awake()
        {
            // A second copy, for example one placed in a scene, destroys itself so Instance and
            // its scene hook stay unique.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
            // Unsubscribed in OnDestroy; this hook deregisters the game when play leaves its
            // scene.
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            ResolveTransport();
        }

        private void Start()
        {
            // Runs again here because a scene's SocketIOComponent may not have set its singleton
            // yet when Awake ran.
            ResolveTransport();
            BindTransport();
            // BindTransport already tries to authenticate, so this call usually returns early
            // through the in-flight check.
            AuthenticateIfConnected();
        }

        private void Update()
        {
            // Scenes commonly create a fresh component. Keep our handlers attached
            // to the active instance rather than retaining Awake's temporary one.
            if (Time.unscaledTime >= nextTransportResolveAt)
            {
                // Polls at most twice per second. Unscaled time keeps polling when timeScale is
                // zero.
                nextTransportResolveAt = Time.unscaledTime + 0.5f;
                ResolveTransport();
                BindTransport();
            }

            // If the socket finished its handshake before this app-session handler
            // attached, recover without user action. Do not tear down playable game
            // sockets globally; registration below is game-scoped.
            if (Transport != null && Transport.IsConnected &&
                !IsAuthenticated && !string.IsNullOrEmpty(RalraVikGlobals.AuthToken) &&
                (!authenticationInFlight || Time.unscaledTime - authenticationStartedAt >= 5f) &&
                (Time.unscaledTime >= nextAuthenticationRetryAt ||
                 !string.Equals(lastAuthenticationToken, RalraVikGlobals.AuthToken, StringComparison.Ordinal)))
            {
                // Clearing the flag first stops AuthenticateIfConnected from treating the stalled
                // request as still pending.
                authenticationInFlight = false;
                nextAuthenticationRetryAt = Time.unscaledTime + 3f;
                AuthenticateIfConnected();
            }

            // A registration that got no acknowledgement within 4 seconds is sent again. A failed
            // registration clears registrationInFlight, so only silent ones are retried here.
            if (IsAuthenticated && !IsGameRegistered && !string.IsNullOrEmpty(CurrentGameId) &&
                registrationInFlight && Time.unscaledTime - registrationStartedAt >= 4f)
            {
                registrationInFlight = false;
                EmitGameRegistration();
            }

            // Refreshes run one at a time. The next one becomes due 20 seconds after the previous
            // one finishes.
            if (IsAuthenticated && !walletRefreshInFlight && Time.unscaledTime >= nextWalletRefreshAt)
            {
                StartCoroutine(RefreshWallet());
            }
        }

        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            // Detaches our handlers so a transport that outlives this object does not call into a
            // destroyed component.
            UnbindTransport();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void ResolveTransport()
        {
            // Prefer the current singleton. The named container lookup is a
            // fallback for transports that were not initialized through awake.
            var current = SocketIOComponent.instance;
            // If the singleton is missing, looks for a GameObject named SocketIOComponents and
            // uses its component.
            if (current == null)
            {
                var container = GameObject.Find("SocketIOComponents");
                if (container != null)
                {
                    current = container.GetComponent<SocketIOComponent>();
                }
            }

            // When nothing is found, the previous transport is kept and its state is left as it
            // is.
            if (current == null && Transport != null)
            {
                return;
            }

            if (current == Transport)
            {
                return;
            }

            // On a real change, handlers leave the old transport and every flag is reset, because
            // the new socket has its own server session. CurrentGameId is kept, so OnAuthenticated
            // registers the game again once the new socket is authenticated.
            UnbindTransport();
            Transport = current;
            IsAuthenticated = false;
            IsGameRegistered = false;
            registrationInFlight = false;
            authenticationInFlight = false;
            transportConnectionHandled = false;
        }

        private void BindTransport()
        {
            // Returns when the transport is already bound, so repeated polling never adds
            // duplicate handlers.
            if (Transport == null || boundTransport == Transport)
            {
                return;
            }

            boundTransport = Transport;
            Transport.On("connect", OnSocketOpen);
            Transport.On("disconnect", OnSocketClose);
            Transport.On(SessionAuthenticatedEvent, OnAuthenticated);
            Transport.On("session:error", OnSessionError);
            Transport.On("session:revoked", OnSessionRevoked);
            Transport.On(GameRegisterAckEvent, OnRegisterAcknowledged);
            Transport.On(GameDeregisterAckEvent, OnDeregisterAcknowledged);

            // Subscriptions made while no transport was bound are attached here. After a transport
            // switch, existing subscriptions are moved to the new socket.
            foreach (var subscription in subscriptions.Values)
            {
                Transport.On(subscription.EventName, subscription.Handler);
                subscription.IsBound = true;
            }

            AuthenticateIfConnected();
        }

        private void UnbindTransport()
        {
            if (boundTransport == null)
            {
                return;
            }

            // Off must be given the same delegate instances that On was given. Method groups of
            // this instance and the stored Handler lambdas are used for that.
            boundTransport.Off("connect", OnSocketOpen);
            boundTransport.Off("disconnect", OnSocketClose);
            boundTransport.Off(SessionAuthenticatedEvent, OnAuthenticated);
            boundTransport.Off("session:error", OnSessionError);
            boundTransport.Off("session:revoked", OnSessionRevoked);
            boundTransport.Off(GameRegisterAckEvent, OnRegisterAcknowledged);
            boundTransport.Off(GameDeregisterAckEvent, OnDeregisterAcknowledged);
            foreach (var subscription in subscriptions.Values)
            {
                if (subscription.IsBound)
                {
                    boundTransport.Off(subscription.EventName, subscription.Handler);
                }
                subscription.IsBound = false;
            }
            boundTransport = null;
        }

        private void OnSocketOpen(SocketIOEvent _)
        {
            // A connect that was already handled is ignored. A repeat would otherwise reset
            // IsAuthenticated and send authentication twice.
            if (transportConnectionHandled)
            {
                return;
            }

            transportConnectionHandled = true;
            IsAuthenticated = false;
            IsGameRegistered = false;
            authenticationInFlight = false;
            // Resetting the retry time to zero lets Update retry authentication right away if this
            // attempt stalls.
            nextAuthenticationRetryAt = 0f;
            Connected?.Invoke();
            AuthenticateIfConnected();
        }

        private void OnSocketClose(SocketIOEvent _)
        {
            // Nothing is torn down, and Disconnected is not raised, when the socket closes before
            // it was ever connected, authenticated or registered.
            if (!transportConnectionHandled && !IsAuthenticated && !IsGameRegistered)
            {
                return;
            }

            // CurrentGameId and the subscriptions survive a disconnect, so the same game is
            // registered again after reconnect and re-authentication.
            transportConnectionHandled = false;
            IsAuthenticated = false;
            IsGameRegistered = false;
            SessionId = string.Empty;
            registrationInFlight = false;
            deregistrationInFlight = false;
            authenticationInFlight = false;
            nextAuthenticationRetryAt = 0f;
            Disconnected?.Invoke();
        }

        private void AuthenticateIfConnected()
        {
            if (Transport == null || !Transport.IsConnected || string.IsNullOrEmpty(RalraVikGlobals.AuthToken))
            {
                return;
            }

            // A request for the same token that was sent less than 5 seconds ago is treated as
            // pending and not sent again. A new token always causes a new request.
            if (authenticationInFlight &&
                string.Equals(lastAuthenticationToken, RalraVikGlobals.AuthToken, StringComparison.Ordinal) &&
                Time.unscaledTime - authenticationStartedAt < 5f)
            {
                return;
            }

            lastAuthenticationToken = RalraVikGlobals.AuthToken;
            authenticationInFlight = true;
            authenticationStartedAt = Time.unscaledTime;
            var envelope = new JObject
            {
                ["protocolVersion"] = ProtocolVersion,
                ["accessToken"] = RalraVikGlobals.AuthToken,
                ["deviceId"] = PlayerPrefs.GetString("device_id", string.Empty)
            };
            Transport.Emit(SessionAuthenticateEvent, new JSONObject(envelope.ToString(Formatting.None)));
        }

        /// <summary>
        /// Clears the current socket session state and authenticates again
        /// with the current token.
        /// </summary>
        public void RefreshAuthentication()
        {
            // Emptying lastAuthenticationToken and clearing the in-flight flag makes the next
            // AuthenticateIfConnected send a request even when the token has not changed.
            sessionRevocationHandled = false;
            // Marks a login replacement so the revocation of the previous server session is not
            // treated as a forced logout.
            loginReplacementInFlight = true;
            IsAuthenticated = false;
            IsGameRegistered = false;
            registrationInFlight = false;
            lastAuthenticationToken = string.Empty;
            authenticationInFlight = false;
            nextAuthenticationRetryAt = 0f;
            ResolveTransport();
            BindTransport();
            AuthenticateIfConnected();
        }

        private void OnAuthenticated(SocketIOEvent e)
        {
            var response = Parse(e);
            // Authentication counts as successful only when status is 200. A reply that is missing
            // or cannot be parsed leaves the session unauthenticated and SessionId empty.
            IsAuthenticated = response?["status"]?.Value<int?>() == 200;
            SessionId = response?["data"]?["sessionId"]?.Value<string>() ?? string.Empty;
            authenticationInFlight = false;
            if (IsAuthenticated)
            {
                sessionRevocationHandled = false;
                loginReplacementInFlight = false;
                // A zero due time makes Update start a wallet refresh on its next frame after
                // login.
                nextWalletRefreshAt = 0f;
            }

            if (!IsAuthenticated)
            {
                var code = response?["code"]?.Value<string>() ?? string.Empty;
                // A suspended account is logged out at once and no generic SessionError is raised.
                // Other failures only raise SessionError, and Update keeps retrying.
                if (string.Equals(code, "ACCOUNT_SUSPENDED", StringComparison.Ordinal))
                {
                    var message = response?["message"]?.Value<string>() ?? "This account has been suspended";
                    ForceReturnToLogin(message);
                    return;
                }
                SessionError?.Invoke(response?["message"]?.Value<string>() ?? "Socket authentication failed");
            }
            else if (!string.IsNullOrEmpty(CurrentGameId) && !IsGameRegistered)
            {
                // A game chosen before authentication finished, or kept across a reconnect, is
                // registered now.
                EmitGameRegistration();
            }

            if (IsAuthenticated)
            {
                Authenticated?.Invoke();
            }
        }

        private IEnumerator RefreshWallet()
        {
            walletRefreshInFlight = true;
            // The two null arguments are passed through unchanged; the coroutine waits for
            // whatever this call yields.
            yield return RalraVikGlobals.RefreshAuthoritativeBalance(null, null);
            walletRefreshInFlight = false;
            nextWalletRefreshAt = Time.unscaledTime + 20f;
        }

        private void OnSessionError(SocketIOEvent e)
        {
            var response = Parse(e);
            SessionError?.Invoke(response?["message"]?.Value<string>() ?? "Socket session error");
        }

        private void OnSessionRevoked(SocketIOEvent e)
        {
            var response = Parse(e);
            var code = response?["code"]?.Value<string>() ?? string.Empty;
            var replacementSessionId = response?["replacementSessionId"]?.Value<string>() ?? string.Empty;
            var tokenSessionId = ReadTokenSessionId(RalraVikGlobals.AuthToken);
            // A SESSION_REPLACED revocation is ignored when its replacement id equals the
            // sessionId claim in this client's own current token, because this client caused the
            // replacement. It is also ignored when no replacement id was sent but a login
            // replacement is in progress.
            if (string.Equals(code, "SESSION_REPLACED", StringComparison.Ordinal) &&
                ((!string.IsNullOrEmpty(replacementSessionId) &&
                  string.Equals(replacementSessionId, tokenSessionId, StringComparison.Ordinal)) ||
                 (string.IsNullOrEmpty(replacementSessionId) && loginReplacementInFlight)))
            {
                Debug.Log("[Session] Ignored revocation for the login session that was just replaced.");
                return;
            }

            if (sessionRevocationHandled)
            {
                return;
            }

            sessionRevocationHandled = true;
            ForceReturnToLogin(response?["message"]?.Value<string>() ?? "Account access revoked");
        }

        private void ForceReturnToLogin(string message)
        {
            loginReplacementInFlight = false;
            IsAuthenticated = false;
            IsGameRegistered = false;
            // Subscriptions are removed while CurrentGameId still names the game. No
            // deregistration is sent, because the server session is already gone.
            UnsubscribeGame(CurrentGameId);
            CurrentGameId = string.Empty;
            SessionId = string.Empty;
            // Removes the stored token and account values and sets a flag in PlayerPrefs before
            // the login scene loads.
            PlayerPrefs.DeleteKey("auth_token");
            PlayerPrefs.DeleteKey("email");
            PlayerPrefs.DeleteKey("points");
            PlayerPrefs.DeleteKey("points_decimal");
            PlayerPrefs.SetInt("ShowLogoutMessage", 1);
            PlayerPrefs.Save();
            SessionError?.Invoke(message);
            // Loads the login scene unless it is already active, so a revocation received on the
            // login screen does not reload it.
            if (SceneManager.GetActiveScene().name != "01_Login")
            {
                SceneManager.LoadScene("01_Login");
            }
        }

        /// <summary>
        /// Call before a new login that will replace the server session. The old session's
        /// revocation is then ignored, and a later real revocation can still be handled.
        /// </summary>
        public void PrepareForLogin()
        {
            loginReplacementInFlight = true;
            sessionRevocationHandled = false;
        }

        public void CancelLoginPreparation()
        {
            loginReplacementInFlight = false;
        }

        /// <summary>
        /// Reads the token as a JWT: the second dot-separated segment is decoded as base64url JSON
        /// and its sessionId claim is returned. Any malformed input returns an empty string.
        /// </summary>
        private static string ReadTokenSessionId(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return string.Empty;
            }

            try
            {
                var parts = token.Split('.');
                if (parts.Length < 2)
                {
                    return string.Empty;
                }

                // Converts base64url to standard base64 and restores the padding. A length with
                // remainder 2 gets "==", and remainder 3 gets "=". For example, a 10-character
                // segment becomes 12 characters.
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                switch (payload.Length % 4)
                {
                    case 2:
                        payload += "==";
                        break;
                    case 3:
                        payload += "=";
                        break;
                }

                var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                return claims["sessionId"]?.Value<string>() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private void OnRegisterAcknowledged(SocketIOEvent e)
        {
            var response = Parse(e);
            if (response?["status"]?.Value<int?>() == 200)
            {
                // The game id is read from data.gameId first and from the top level second. An
                // acknowledgement without any game id is applied to the current game.
                var gameId = response?["data"]?["gameId"]?.Value<string>() ?? response?["gameId"]?.Value<string>() ?? string.Empty;
                if (!string.IsNullOrEmpty(gameId) && !string.Equals(gameId, CurrentGameId, StringComparison.Ordinal))
                {
                    // Ignore a late acknowledgement from a switched/deregistered game.
                    return;
                }
                IsGameRegistered = true;
                deregistrationInFlight = false;
                registrationInFlight = false;
                GameRegistered?.Invoke(CurrentGameId);
                return;
            }

            IsGameRegistered = false;
            registrationInFlight = false;
            var code = response?["code"]?.Value<string>() ?? string.Empty;
            var message = response?["message"]?.Value<string>() ?? "Game registration failed";
            // These codes mean the server lost our session. The game stays current and the session
            // re-authenticates, and OnAuthenticated then sends the registration again.
            if (string.Equals(code, "AUTH_REQUIRED", StringComparison.Ordinal) ||
                string.Equals(code, "SESSION_MISMATCH", StringComparison.Ordinal))
            {
                IsAuthenticated = false;
                SessionId = string.Empty;
                nextAuthenticationRetryAt = 0f;
                AuthenticateIfConnected();
                SessionError?.Invoke(message + "; reconnecting socket session");
                return;
            }

            // Any other failure drops the game and its subscriptions, so the retry in Update stops.
            UnsubscribeGame(CurrentGameId);
            CurrentGameId = string.Empty;
            registeredScene = string.Empty;
            SessionError?.Invoke(message);
        }

        private void OnDeregisterAcknowledged(SocketIOEvent e)
        {
            var response = Parse(e);
            var gameId = response?["data"]?["gameId"]?.Value<string>() ?? response?["gameId"]?.Value<string>() ?? string.Empty;
            // An acknowledgement is ignored when no deregistration is pending or when it names
            // another game. When RegisterGame switches games it clears the pending id, so the
            // acknowledgement for the switch is ignored.
            if (string.IsNullOrEmpty(pendingDeregistrationGameId) ||
                (!string.IsNullOrEmpty(gameId) && !string.Equals(gameId, pendingDeregistrationGameId, StringComparison.Ordinal)))
            {
                return;
            }

            deregistrationInFlight = false;
            pendingDeregistrationGameId = string.Empty;
            // IsGameRegistered is cleared only when no new game has been chosen since, so a newer
            // registration keeps its state.
            if (string.IsNullOrEmpty(CurrentGameId))
            {
                IsGameRegistered = false;
            }
        }

        /// <summary>
        /// Blank ids are ignored, and so is a repeat call for a game that is already registered or
        /// being registered. Before authentication, the id is only stored, and OnAuthenticated
        /// sends the registration later.
        /// </summary>
        public void RegisterGame(string gameId)
        {
            if (string.IsNullOrWhiteSpace(gameId))
            {
                return;
            }

            if (IsGameRegistered && string.Equals(CurrentGameId, gameId, StringComparison.Ordinal))
            {
                return;
            }

            if (registrationInFlight && string.Equals(CurrentGameId, gameId, StringComparison.Ordinal))
            {
                return;
            }

            // Different scenes do not create new sockets; they switch registration.
            if (IsGameRegistered || !string.IsNullOrEmpty(CurrentGameId))
            {
                DeregisterGame("switch");
            }

            CurrentGameId = gameId;
            registeredScene = SceneManager.GetActiveScene().name;
            pendingDeregistrationGameId = string.Empty;
            deregistrationInFlight = false;
            registrationInFlight = true;
            registrationStartedAt = Time.unscaledTime;
            if (IsAuthenticated)
            {
                EmitGameRegistration();
            }
        }

        private void EmitGameRegistration()
        {
            if (Transport == null || !Transport.IsConnected || !IsAuthenticated || string.IsNullOrEmpty(CurrentGameId))
            {
                return;
            }

            // Restarts the 4-second timer that Update uses to send the registration again.
            registrationInFlight = true;
            registrationStartedAt = Time.unscaledTime;
            registeredScene = SceneManager.GetActiveScene().name;
            EmitEnvelope(GameRegisterAckEvent.Replace(":ack", string.Empty), CurrentGameId, new JObject());
        }

        public void DeregisterGame(string reason = "scene-exit")
        {
            if (string.IsNullOrEmpty(CurrentGameId))
            {
                return;
            }

            // A deregistration that is already pending is not sent again.
            if (deregistrationInFlight)
            {
                return;
            }

            var gameId = CurrentGameId;
            // Without a live, authenticated connection, the game is cleared only locally and
            // nothing is sent. No acknowledgement is expected in that case.
            var hasLiveConnection = Transport != null && Transport.IsConnected && IsAuthenticated;
            deregistrationInFlight = hasLiveConnection;
            pendingDeregistrationGameId = hasLiveConnection ? gameId : string.Empty;
            registrationInFlight = false;
            IsGameRegistered = false;
            // CurrentGameId is cleared before the scene changes, so OnActiveSceneChanged does not
            // deregister the same game a second time.
            CurrentGameId = string.Empty;
            registeredScene = string.Empty;
            UnsubscribeGame(gameId);
            if (hasLiveConnection)
            {
                EmitEnvelope(GameDeregisterAckEvent.Replace(":ack", string.Empty), gameId,
                             new JObject { ["reason"] = reason });
            }
        }

        public void LeaveToLobby()
        {
            // Deregisters before loading the lobby. When the scene then changes, CurrentGameId is
            // already empty and nothing more happens.
            DeregisterGame("lobby-navigation");
            SceneManager.LoadScene("02_MainLobby");
        }

        public void SendGameCommand(string command, JObject payload = null, string requestId = null)
        {
            // Commands need an acknowledged registration. Before that, they are reported as a
            // SessionError and dropped.
            if (!IsGameRegistered || string.IsNullOrEmpty(CurrentGameId))
            {
                SessionError?.Invoke("No game is registered on this socket session");
                return;
            }

            payload = payload ?? new JObject();
            // Writes the command name into the caller's payload object and overwrites any command
            // key it already had. The result is sent as "game:command".
            payload["command"] = command;
            EmitEnvelope(GameCommandAckEvent.Replace(":ack", string.Empty), CurrentGameId, payload, requestId);
        }

        public void RequestState(string requestId = null)
        {
            SendGameCommand("request-state", new JObject(), requestId);
        }

        /// <summary>
        /// The same gameId, event and callback are stored only once. The stored handler wraps the
        /// callback and filters events by game.
        /// </summary>
        public void Subscribe(string gameId, string eventName, Action<SocketIOEvent> callback)
        {
            if (callback == null || string.IsNullOrEmpty(eventName))
            {
                return;
            }

            var key = SubscriptionKey(gameId, eventName, callback);
            if (subscriptions.ContainsKey(key))
            {
                return;
            }

            Action<SocketIOEvent> handler = e =>
            {
                var response = Parse(e);
                var incomingGameId = response?["gameId"]?.Value<string>();
                // Events that name another game are dropped. Events with no gameId pass this
                // check.
                if (!string.IsNullOrEmpty(incomingGameId) && incomingGameId != gameId)
                {
                    return;
                }

                // While a different game is current, this game's handlers stay quiet. With no
                // current game, events pass through.
                if (!string.IsNullOrEmpty(CurrentGameId) && CurrentGameId != gameId)
                {
                    return;
                }

                callback(e);
            };

            var subscription = new ScopedSubscription { EventName = eventName, Handler = handler };
            subscriptions[key] = subscription;
            // Attached now only when the current transport is already bound. Otherwise
            // BindTransport attaches it later.
            if (Transport != null && boundTransport == Transport)
            {
                Transport.On(eventName, handler);
                subscription.IsBound = true;
            }
        }

        public void Unsubscribe(string gameId, string eventName, Action<SocketIOEvent> callback)
        {
            if (callback == null)
            {
                return;
            }

            var key = SubscriptionKey(gameId, eventName, callback);
            if (!subscriptions.TryGetValue(key, out var subscription))
            {
                return;
            }

            // Off is called with the stored wrapper, not with the caller's callback, because the
            // wrapper is what was attached.
            if (subscription.IsBound && boundTransport != null)
            {
                boundTransport.Off(eventName, subscription.Handler);
            }
            subscriptions.Remove(key);
        }

        public void UnsubscribeGame(string gameId)
        {
            if (string.IsNullOrEmpty(gameId))
            {
                return;
            }

            var keys = new List<string>();
            foreach (var item in subscriptions)
            {
                // The gameId plus ":" prefix keeps game "g1" from matching the keys of game "g10".
                if (!item.Key.StartsWith(gameId + ":", StringComparison.Ordinal))
                {
                    continue;
                }
                var delimiterIndex = item.Key.LastIndexOf(':');
                var secondDelimiterIndex = delimiterIndex > 0 ? item.Key.LastIndexOf(':', delimiterIndex - 1) : -1;
                if (secondDelimiterIndex < 0)
                {
                    continue;
                }

                // The event name lies between the prefix and the second-to-last colon. For
                // example, "g1:game:state:42:100663297" gives "game:state", even though the name
                // itself contains colons.
                var eventName = item.Key.Substring(gameId.Length + 1, secondDelimiterIndex - gameId.Length - 1);
                if (item.Value.IsBound && boundTransport != null)
                {
                    boundTransport.Off(eventName, item.Value.Handler);
                }
                keys.Add(item.Key);
            }

            // Keys are removed after the loop, because a Dictionary cannot be changed while it is
            // being enumerated.
            foreach (var key in keys)
            {
                subscriptions.Remove(key);
            }
        }

        private static string SubscriptionKey(string gameId, string eventName, Action<SocketIOEvent> callback)
        {
            // The delegate is identified by the hash of its target and the metadata token of its
            // method. A static callback has no target and uses 0. This lets a new delegate for the
            // same method and object match the key stored by Subscribe.
            var targetHash = callback.Target == null ? 0 : callback.Target.GetHashCode();
            return string.Format("{0}:{1}:{2}:{3}", gameId, eventName, targetHash,
                                 callback.Method.MetadataToken);
        }

        private void EmitEnvelope(string eventName, string gameId, JObject payload, string requestId = null)
        {
            var envelope = new JObject
            {
                ["protocolVersion"] = ProtocolVersion,
                ["gameId"] = gameId,
                ["sessionId"] = SessionId,
                ["requestId"] = string.IsNullOrEmpty(requestId) ? Guid.NewGuid().ToString("N") : requestId,
                ["payload"] = payload ?? new JObject()
            };
            Transport.Emit(eventName, new JSONObject(envelope.ToString(Formatting.None)));
        }

        private void OnActiveSceneChanged(Scene _, Scene next)
        {
            // Leaving the scene a game was registered in ends that game's registration.
            if (!string.IsNullOrEmpty(CurrentGameId) && !string.Equals(registeredScene, next.name, StringComparison.Ordinal))
            {
                Debug.Log($"[Session] Leaving game {CurrentGameId} for scene {next.name}; deregistering.");
                DeregisterGame("scene-transition");
            }
        }

        private static JObject Parse(SocketIOEvent e)
        {
            try
            {
                // A missing event or empty data gives null, and invalid JSON also gives null, so
                // every caller reads fields with null-conditional access.
                var text = e?.data?.ToString();
                return string.IsNullOrEmpty(text) ? null : JObject.Parse(text);
            }
            catch
            {
                return null;
            }
        }
    }
}
