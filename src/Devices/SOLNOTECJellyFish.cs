/*
 * Keeps a live connection to one controller at an IP address and port, and mirrors the
 * controller's zones and saved patterns as SOLNOTECBaseDevice objects that are announced through
 * onAdd and onUpdate. Link checks the address, opens a CPLLCWS connection and blocks for up to
 * cLinkSeconds while the first zone and pattern lists arrive, and only then announces devices.
 * Each JSON message is routed by its top-level keys to readZones, readPatterns, readPattern or
 * readProbe. Those methods change the shared lists under zoneLock and send notifications after
 * releasing it. Two SOLNOTECPolling instances re-request state and send a heartbeat, a closed
 * connection schedules one delayed reconnect, and queue and recall build the outgoing zone
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Address, isLinked, isOnline, pollingSeconds and the on* callbacks used here come from
    /// SOLNOTECBaseActions.
    /// </summary>
    public class SOLNOTECJellyFish : SOLNOTECBaseActions
    {
        /// <summary>
        /// Link falls back to this port when it is given one outside 1 to 65535.
        /// </summary>
        public const int defaultPort = 9000;
        /// <summary>
        /// Seconds value passed to heartbeatPolling.Start when Link finishes.
        /// </summary>
        public const int cHeartbeat = 30;
        /// <summary>
        /// Copied into SilentSeconds on every CPLLCWS that connect creates.
        /// </summary>
        public const int cSilent = 75;
        /// <summary>
        /// One budget shared by both waits in Link. If the zone list arrives after 3 seconds, the
        /// pattern list gets only the remaining 7.
        /// </summary>
        public const int cLinkSeconds = 10;

        /// <summary>
        /// Current connection, or null. connect replaces it and Dispose clears it, and socketClosed
        /// ignores callbacks from any instance that is no longer this one.
        /// </summary>
        private CPLLCWS ws;
        /// <summary>
        /// One-shot reconnect timer. It is disposed before each new connection and before each new
        /// retry is scheduled.
        /// </summary>
        private SOLNOTECTimer wsTimer;
        /// <summary>
        /// Volatile because socket callbacks, timers and Link read it from different threads.
        /// </summary>
        private volatile bool disposed;

        private int port = defaultPort;
        public int Port => port;
        /// <summary>
        /// Only Link writes the port, after it has range-checked the value.
        /// </summary>
        private void setPort(int value) => port = value;

        private string name = string.Empty;
        public string Name => name;
        /// <summary>
        /// Set from a string value in received messages, trimmed.
        /// </summary>
        private void setName(string value) => name = value;

        /// <summary>
        /// Serialises whole Link calls, including their waits for the first replies, and the
        /// reconnect retry.
        /// </summary>
        private readonly object linkLock = new object();
        /// <summary>
        /// Guards the zone and pattern lists, the pattern cache, the in-flight list, probeReplies
        /// and notified.
        /// </summary>
        private readonly object zoneLock = new object();

        private readonly List<JellyFishZone> zones = new List<JellyFishZone>();
        /// <summary>
        /// Returns a copy taken under zoneLock, so callers can iterate while readZones keeps adding
        /// zones.
        /// </summary>
        public List<JellyFishZone> Zones { get { lock (zoneLock) { return zones.ToList(); } } }

        private readonly List<JellyFishPattern> patterns = new List<JellyFishPattern>();
        public List<JellyFishPattern> Patterns { get { lock (zoneLock) { return patterns.ToList(); } } }

        /// <summary>
        /// Looks received from readPattern, keyed by folder and title. loadLook, getLook and recall
        /// look entries up by pattern path.
        /// </summary>
        private readonly Dictionary<string, JObject> patternCache = new Dictionary<string, JObject>();
        /// <summary>
        /// Pattern looks requested and not yet answered, so each is asked for once. Cleared on
        /// every pattern list and on address change, so it can be asked for again.
        /// </summary>
        private readonly List<string> patternInFlight = new List<string>();

        /// <summary>
        /// Holds the latest probe reply for each zone name. readZones applies it when it creates a
        /// zone whose probe reply came first.
        /// </summary>
        private readonly Dictionary<string, JObject> probeReplies = new Dictionary<string, JObject>();

        /// <summary>
        /// Devices already passed to onAdd. notifyUpdate only sends onUpdate for these, so an
        /// update never comes before its add.
        /// </summary>
        private readonly List<SOLNOTECBaseDevice> notified = new List<SOLNOTECBaseDevice>();

        private readonly SOLNOTECPolling zonePolling = new SOLNOTECPolling();
        private readonly SOLNOTECPolling heartbeatPolling = new SOLNOTECPolling();

        /// <summary>
        /// Set by the first zone and pattern lists; Link waits on them, and Dispose sets them to
        /// release a waiting Link.
        /// </summary>
        private readonly ManualResetEvent zonesListed = new ManualResetEvent(false);
        private readonly ManualResetEvent patternsListed = new ManualResetEvent(false);

        public bool isListening => ws?.Connected == true;

        /// <summary>
        /// Routes timeouts from both pollers to the request senders below, and routes their
        /// exceptions to onException.
        /// </summary>
        public SOLNOTECJellyFish()
        {
            zonePolling.onTimedout = pollTimedout;
            zonePolling.onException = pollException;

            heartbeatPolling.onTimedout = heartbeatTimedout;
            heartbeatPolling.onException = heartbeatException;
        }

        /// <summary>
        /// Sets disposed before anything else and signals both events, so a Link blocked in WaitOne
        /// wakes up, sees disposed and returns without marking itself linked.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(ao.kg(-336956412));

            try
            {
                disposed = true;
                zonesListed.Set();
                patternsListed.Set();

                zonePolling.Dispose();
                heartbeatPolling.Dispose();
                wsTimer?.Dispose();

                // The field is cleared before disposing, so close callbacks from the old socket
                // fail the ReferenceEquals check in socketClosed.
                var oldWs = ws;
                ws = null;
                oldWs?.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ao.kg(-336956412), ex);
            }
        }

        /// <summary>
        /// Sends the console callback to both pollers, the static JellyFishLook hook, the current
        /// connection and every existing zone and pattern. Devices created later copy onConsole
        /// when they are built. ws is copied to a local first because connect may swap it at any
        /// moment.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke(ao.kg(-336956377));

            zonePolling.onConsole = console;
            heartbeatPolling.onConsole = console;
            JellyFishLook.onConsole = console;

            CPLLCWS wsLocal = ws;
            if (wsLocal != null)
                wsLocal.onConsole = console;

            foreach (var jellyFishZone in Zones)
                jellyFishZone.onConsole = console;

            foreach (var pattern in Patterns)
                pattern.onConsole = console;
        }

        /// <summary>
        /// Always stores the value, but restarts zone polling only when already linked. Before
        /// that, Link starts polling with the stored value.
        /// </summary>
        public void setPolling(int seconds)
        {
            onConsole?.Invoke(string.Format(ao.kg(-336956217), seconds));

            pollingSeconds = seconds;

            if (isLinked && !disposed)
                zonePolling.Start(pollingSeconds);
        }

        /// <summary>
        /// Blocks the caller until the first lists arrive or cLinkSeconds runs out. onBegin and
        /// onEnd bracket every call that gets past the disposed check, including calls rejected for
        /// a bad address.
        /// </summary>
        public void Link(string address, int port = defaultPort)
        {
            onConsole?.Invoke(string.Format(ao.kg(-336956165), address, port));

            if (disposed)
                return;

            lock (linkLock)
            {
                try
                {
                    onBegin?.Invoke();

                    // A null address becomes empty, fails TryParse and ends in onInvalidIP.
                    address = (address ?? string.Empty).Trim();
                    if (!IPAddress.TryParse(address, out IPAddress _))
                    {
                        onConsole?.Invoke(ao.kg(-336956263) + address + ao.kg(-336956252));
                        onInvalidIP?.Invoke();
                        return;
                    }

                    // Only a change between two non-empty addresses drops cached looks. Relinking
                    // to the same address keeps them.
                    if (Address != string.Empty && Address != address)
                        resetPatterns();

                    Address = address;
                    // For example, port 0 or 70000 becomes 9000.
                    setPort(port > 0 && port < 65536 ? port : defaultPort);

                    // Devices from an earlier link take the new address before any new message
                    // arrives.
                    foreach (var device in allDevices())
                        device.Address = Address;

                    // Cleared before connecting, so the waits below end only when readZones and
                    // readPatterns set the events again or Dispose releases them.
                    zonesListed.Reset();
                    patternsListed.Reset();

                    connect();

                    DateTime deadline = DateTime.UtcNow.AddSeconds(cLinkSeconds);

                    // The return value is ignored. A timeout just means fewer devices are
                    // announced now.
                    zonesListed.WaitOne(TimeSpan.FromSeconds(cLinkSeconds));

                    TimeSpan remaining = deadline - DateTime.UtcNow;
                    if (remaining > TimeSpan.Zero)
                        patternsListed.WaitOne(remaining);

                    // Dispose set both events to release the waits, so this check stops a disposed
                    // instance from going on to link.
                    if (disposed)
                        return;

                    isLinked = true;

                    // Adds what is known so far; zone and pattern lists that arrive later add
                    // the rest because isLinked is now true.
                    addDevices();

                    // isOnline turns true on the first parsed message. If no message arrived in
                    // time this reports an error, but Link still finishes and starts polling.
                    if (!isOnline)
                        onError?.Invoke(ao.kg(-336956089) + Address + ao.kg(-336956060));

                    zonePolling.onConsole = onConsole;
                    heartbeatPolling.onConsole = onConsole;

                    // Restarts both pollers on every Link, using the current pollingSeconds.
                    zonePolling.Start(pollingSeconds);
                    heartbeatPolling.Start(cHeartbeat);
                }
                catch (Exception e)
                {
                    onException?.Invoke(ao.kg(-336956125), e);
                }
                finally
                {
                    onEnd?.Invoke();
                }
            }
        }

        /// <summary>
        /// Must run under linkLock, as both of its callers ensure. It tears down the old connection
        /// and its retry timer, then builds and opens a fresh one.
        /// </summary>
        private void connect()
        {
            onConsole?.Invoke(string.Format(ao.kg(-336955959), Address, Port));

            if (disposed)
                return;

            CPLLCWS oldWs = ws;
            ws = null;
            oldWs?.Dispose();

            wsTimer?.Dispose();

            // Marks devices offline only when a previous connection existed. A first link leaves
            // isOnline unchanged.
            if (oldWs != null)
                setOnline(false);

            // Declared first so the close and error lambdas capture this exact instance, which
            // socketClosed compares with ws.
            CPLLCWS newWS = null;
            newWS = new CPLLCWS
            {
                onConsole = onConsole,
                onException = onException,

                onOpened = socketOpened,
                onClosed = () => socketClosed(newWS),
                onError = message => socketClosed(newWS),
                onMessageReceived = messageReceived,

                SilentSeconds = cSilent
            };

            // When Link returns false, the new instance is discarded and ws stays null, so
            // isListening is false and send does nothing.
            if (!newWS.Link(string.Format(ao.kg(-336955924), Address, Port)))
            {
                newWS.Dispose();
                return;
            }

            // ws is assigned before Open, so callbacks raised by Open find their instance current
            // in socketClosed and send.
            ws = newWS;

            // Dispose may have run while Link was connecting. Clearing ws here keeps this instance
            // from outliving the object.
            if (disposed)
            {
                ws = null;
                newWS.Dispose();
                return;
            }

            newWS.Open();
        }

        /// <summary>
        /// Marks every pattern unsaved and unavailable, and empties the cache and in-flight list,
        /// so looks are fetched again from the new address.
        /// </summary>
        private void resetPatterns()
        {
            onConsole?.Invoke(ao.kg(-336955914) + Address);

            lock (zoneLock)
            {
                patternCache.Clear();
                patternInFlight.Clear();

                foreach (var pattern in patterns)
                {
                    pattern.setSaved(false);
                    pattern.isAvailable = false;
                }
            }
        }

        /// <summary>
        /// Sends three argument-free requests: the one the heartbeat also sends, then the two list
        /// requests that pollTimedout repeats.
        /// </summary>
        private void socketOpened()
        {
            onConsole?.Invoke(ao.kg(-336956015) + Address);

            send(ao.kg(-336955972), Array.Empty<string>());
            send(ao.kg(-336954803), Array.Empty<string>());
            send(ao.kg(-336954791), Array.Empty<string>());
        }

        /// <summary>
        /// Wired to both the close and the error callbacks of one connection, so a repeated report
        /// from the same instance just replaces the pending retry timer.
        /// </summary>
        private void socketClosed(CPLLCWS wsInstance)
        {
            onConsole?.Invoke(ao.kg(-336954781) + Address);

            if (disposed || !ReferenceEquals(wsInstance, ws))
                return;

            setOnline(false);

            wsTimer?.Dispose();

            // One-shot retry after 2 seconds. The checks are repeated inside because Dispose or
            // another connect may have replaced ws by then.
            // Under linkLock, so a Link running connect and this retry never both open a socket.
            wsTimer = new SOLNOTECTimer(() =>
            {
                lock (linkLock)
                {
                    if (disposed || !ReferenceEquals(wsInstance, ws))
                        return;

                    // The failed instance is disposed before connect runs. connect then finds ws
                    // still pointing at it and clears the field.
                    wsInstance.Dispose();

                    if (!disposed && ReferenceEquals(wsInstance, ws))
                        connect();
                }
            }, 2.0, false, false);
        }

        /// <summary>
        /// Skips the heartbeat while disconnected. Reconnecting is left to socketClosed.
        /// </summary>
        private void heartbeatTimedout()
        {
            onConsole?.Invoke(ao.kg(-336954866) + Address);

            if (!disposed && isListening)
                send(ao.kg(-336955972), Array.Empty<string>());
        }

        /// <summary>
        /// Asks for both lists again and probes every known zone, including zones the last list no
        /// longer contains.
        /// </summary>
        private void pollTimedout()
        {
            onConsole?.Invoke(ao.kg(-336954834) + Address);

            if (disposed || !isListening)
                return;

            send(ao.kg(-336954803), Array.Empty<string>());
            send(ao.kg(-336954791), Array.Empty<string>());

            probe(Zones.Select(zone => zone.Name));
        }

        /// <summary>
        /// Wraps the command and its arguments in one nested array. Command c with arguments a and
        /// b produces a data value of [[c, a, b]] beside a fixed type entry.
        /// </summary>
        private void send(string command, string[] list)
        {
            onConsole?.Invoke(ao.kg(-336954677) + command + ao.kg(-336956588) + string.Join(ao.kg(-336954671), list));

            JArray array = new JArray(command);

            foreach (string s in list)
                array.Add(s);

            JArray data = new JArray();
            data.Add(array);

            send(new JObject
            {
                { ao.kg(-336954647), ao.kg(-336954649) },
                { ao.kg(-336954633), data }
            });
        }

        /// <summary>
        /// Sends nothing for an empty list, so a controller with no zones gets no probe request.
        /// </summary>
        private void probe(IEnumerable<string> list)
        {
            onConsole?.Invoke(ao.kg(-336954739));

            string[] names = list.ToArray();

            if (names.Length == 0)
                return;

            send(ao.kg(-336954706), names);
        }

        /// <summary>
        /// Returns whether the text was handed to the connection. It reads ws once into a local so
        /// the check and the Send use the same instance.
        /// </summary>
        private bool send(JObject jsonObject)
        {
            onConsole?.Invoke(ao.kg(-336954691) + Address + ao.kg(-336956588) + jsonObject.ToString(Formatting.None));

            string text = jsonObject.ToString(Formatting.None);
            CPLLCWS wsLocal = ws;

            // Returns false without sending when no socket is connected; queue reports this.
            if (wsLocal == null || disposed || !wsLocal.Connected)
                return false;

            wsLocal.Send(text);

            return true;
        }

        /// <summary>
        /// Ignores text that does not start with the expected prefix. One message may carry several
        /// keys, and each one found is handled in the order below.
        /// </summary>
        private void messageReceived(string message)
        {
            onConsole?.Invoke(ao.kg(-336954534) + Address + ao.kg(-336954501) + message + ao.kg(-336954510));

            if (disposed)
                return;

            try
            {
                message = (message ?? string.Empty).Trim();

                if (!message.StartsWith(ao.kg(-336954614)))
                    return;

                JObject root = JObject.Parse(message);

                // Any message that parses marks the controller online, even one that carries none
                // of the keys below.
                setOnline(true);

                if (root[ao.kg(-336955972)] is JValue nameValue && nameValue.Type == JTokenType.String)
                    setName(((string)nameValue).Trim());

                if (root[ao.kg(-336954803)] is JObject items)
                    readZones(items);

                if (root[ao.kg(-336954791)] is JArray patternList)
                    readPatterns(patternList);

                if (root[ao.kg(-336954622)] is JObject pattern)
                    readPattern(pattern);

                if (root[ao.kg(-336954706)] is JObject probeReply)
                    readProbe(probeReply);
            }
            catch (Exception e)
            {
                onException?.Invoke(ao.kg(-336954534) + Address, e);
            }
        }

        private void readZones(JObject items)
        {
            onConsole?.Invoke(ao.kg(-336954604) + Address);

            // The zone names are the object's property names, except for one reserved name that is
            // skipped.
            List<string> names = items.Properties().Select(p => p.Name).Where(name => name != ao.kg(-336954576)).ToList();
            List<SOLNOTECBaseDevice> notify = new List<SOLNOTECBaseDevice>();
            List<KeyValuePair<JellyFishZone, JObject>> config = new List<KeyValuePair<JellyFishZone, JObject>>();

            lock (zoneLock)
            {
                // Creates zones only for new names and never removes one. For example, if A and B
                // are known and the list holds B and C, then C is added and A stays but is marked
                // unlisted.
                foreach (string name in names.Where(n => zones.All(k => k.Name != n)))
                {
                    var z = new JellyFishZone(this, name)
                    {
                        onConsole = onConsole,
                        onException = onException
                    };

                    if (probeReplies.TryGetValue(name, out JObject item))
                        config.Add(new KeyValuePair<JellyFishZone, JObject>(z, item));

                    zones.Add(z);
                }

                foreach (var jellyFishZone in zones)
                {
                    bool listed = names.Contains(jellyFishZone.Name);
                    // A listed zone counts as available only while online. Only zones whose flags
                    // changed are queued for onUpdate.
                    bool available = listed && isOnline;
                    if (jellyFishZone.isListed != listed || jellyFishZone.isAvailable != available)
                    {
                        jellyFishZone.setListed(listed);
                        jellyFishZone.isAvailable = available;
                        notify.Add(jellyFishZone);
                    }
                }
            }

            // Run outside the lock because configure may request a look over the socket.
            foreach (var kvp in config)
                configure(kvp.Key, kvp.Value);

            // Probes every listed name after each list, so the zones' settings are refreshed along
            // with the list.
            probe(names);

            // Set after configure and probe, so a waiting Link wakes up with the new zones already
            // built.
            zonesListed.Set();

            foreach (var device in notify)
                notifyUpdate(device);

            // Before Link marks the instance linked, the new zones wait for Link's own addDevices
            // call.
            if (isLinked)
                addDevices();
        }

        /// <summary>
        /// Keeps only entries of JSON object type whose folder and title are both non-empty after
        /// trimming, adds unknown pairs as patterns and recomputes saved and available flags.
        /// </summary>
        private void readPatterns(JArray entries)
        {
            onConsole?.Invoke(string.Format(ao.kg(-336954572), Address, entries.Count));

            List<KeyValuePair<string, string>> folderTitles = new List<KeyValuePair<string, string>>();

            foreach (var entry in entries.OfType<JObject>())
            {
                string folder = (entry[ao.kg(-336954398)] as JValue)?.Value as string ?? string.Empty;
                string title = (entry[ao.kg(-336954372)] as JValue)?.Value as string ?? string.Empty;

                folder = folder.Trim();
                title = title.Trim();

                // Entries missing either field, or whose folder starts with the given prefix, are
                // skipped.
                if (folder == string.Empty || title == string.Empty || folder.StartsWith(ao.kg(-336954487)))
                    continue;

                folderTitles.Add(new KeyValuePair<string, string>(folder, title));
            }

            List<SOLNOTECBaseDevice> notify = new List<SOLNOTECBaseDevice>();

            lock (zoneLock)
            {
                // Every new pattern list clears the in-flight requests, so loadLook may ask for
                // any look again.
                patternInFlight.Clear();

                // A pattern is identified by folder and title together; the same folder with a new
                // title adds another pattern.
                foreach (var kvp in folderTitles.Where(kvp =>
                             patterns.All(p =>
                                 p.Folder != kvp.Key || p.Title != kvp.Value)))
                {
                    patterns.Add(new JellyFishPattern(this, kvp.Key, kvp.Value)
                    {
                        onConsole = onConsole,
                        onException = onException
                    });
                }

                var listed = folderTitles.Select(kvp => kvp.Key).ToList();

                foreach (var pattern in patterns)
                {
                    // Saved state is decided by folder alone, so every pattern sharing a listed
                    // folder counts as saved.
                    bool savable = listed.Contains(pattern.Folder);
                    bool available = savable && isOnline;

                    if (pattern.isSaved != savable || pattern.isAvailable != available)
                    {
                        pattern.setSaved(savable);
                        pattern.isAvailable = available;
                        notify.Add(pattern);
                    }
                }
            }

            // Set even for an empty list, which still ends Link's second wait.
            patternsListed.Set();

            foreach (var device in notify)
                notifyUpdate(device);

            if (isLinked)
                addDevices();
        }

        /// <summary>
        /// Stores a received look and hands it to every zone. Only zones whose ToString output
        /// changes get onUpdate.
        /// </summary>
        private void readPattern(JObject root)
        {
            onConsole?.Invoke(ao.kg(-336954495) + Address);

            string folder
                = ((root[ao.kg(-336954398)] as JValue)?.Value as string ?? string.Empty).Trim();

            string title
                = ((root[ao.kg(-336954372)] as JValue)?.Value as string ?? string.Empty).Trim();

            var look = JellyFishLook.parse((root[ao.kg(-336954462)] as JValue)?.Value as string);

            // A reply missing folder, title or a look that parses is dropped, and its name stays
            // in patternInFlight until the next pattern list.
            if (folder == string.Empty || title == string.Empty || look == null)
                return;

            // The cache key joins folder and title with a separator.
            string key = folder + ao.kg(-336956317) + title;

            lock (zoneLock)
                patternCache[key] = look;

            foreach (var jellyFishZone in Zones)
            {
                var oldString = jellyFishZone.ToString();

                jellyFishZone.withSOLNOTECLook(key, look);

                if (jellyFishZone.ToString() != oldString)
                    notifyUpdate(jellyFishZone);
            }
        }

        /// <summary>
        /// Reads the zone names from an array, ignoring blank entries. If there are none, it falls
        /// back to a single string value, and it then applies the whole reply to each named zone.
        /// </summary>
        private void readProbe(JObject root)
        {
            onConsole?.Invoke(ao.kg(-336954445) + Address);

            var names
                = (root[ao.kg(-336955309)] as JArray)?.Select(token => (token?.ToString() ?? string.Empty).Trim()).Where(token => token != string.Empty).ToList() ?? new List<string>();

            string initial = (root[ao.kg(-336955284)] as JValue)?.Value as string;

            // Used only when the array gave no names. An empty or missing fallback leaves the list
            // empty, so nothing is stored or applied.
            if (names.Count == 0 && !string.IsNullOrEmpty(initial))
                names.Add(initial);

            lock (zoneLock)
            {
                // Stored even for names with no zone yet, for readZones to apply later.
                foreach (string name in names)
                    probeReplies[name] = root;
            }

            foreach (var jellyFishZone in Zones.Where(zone => names.Contains(zone.Name)))
            {
                var oldString = jellyFishZone.ToString();

                configure(jellyFishZone, root);

                if (jellyFishZone.ToString() != oldString)
                    notifyUpdate(jellyFishZone);
            }
        }

        /// <summary>
        /// A missing active value counts as 0, that is inactive. The zone always gets the active
        /// flag, the trimmed mode and any inline look.
        /// </summary>
        private void configure(JellyFishZone zone, JObject root)
        {
            onConsole?.Invoke(ao.kg(-336955269) + zone.Name);

            int active = (int?)(root[ao.kg(-336955385)] as JValue) ?? 0;
            string mode = (root[ao.kg(-336955373)] as JValue)?.Value as string ?? string.Empty;
            var look = JellyFishLook.parse((root[ao.kg(-336955352)] as JValue)?.Value as string);

            mode = mode.Trim();

            zone.withSOLNOTECName(active != 0, mode, look);

            // Fetches the named pattern only when the zone is active, names a mode and carries no
            // inline look of its own.
            if (active != 0 && mode != string.Empty && look == null)
                loadLook(mode);
        }

        /// <summary>
        /// Requests a look at most once. It gives up if the name has no separator or starts with
        /// one, if the look is cached or in flight, or if no known pattern has this path.
        /// </summary>
        private void loadLook(string name)
        {
            onConsole?.Invoke(ao.kg(-336955355) + name);

            int separator = name.LastIndexOf('/');
            lock (zoneLock)
            {
                if (separator <= 0
                    || patternCache.ContainsKey(name)
                    || patternInFlight.Contains(name)
                    || patterns.All(pattern => pattern.Path != name))
                {
                    return;
                }

                patternInFlight.Add(name);
            }

            // Splits at the last slash, so a name like Folder/Title is sent as Folder and Title.
            send(ao.kg(-336954622), new[] { name.Substring(0, separator), name.Substring(separator + 1) });
        }

        /// <summary>
        /// Returns a deep copy, or null, so changes made by callers never reach the cache.
        /// </summary>
        internal JObject getLook(string path)
        {
            onConsole?.Invoke(ao.kg(-336955193) + path);

            lock (zoneLock)
            {
                return path != null && patternCache.TryGetValue(path, out var pattern)
                    ? (JObject)pattern.DeepClone()
                    : null;
            }
        }

        /// <summary>
        /// Returns early when the state is unchanged. Otherwise it recomputes availability for all
        /// devices under the lock and sends onUpdate for each one after releasing it.
        /// </summary>
        private void setOnline(bool on)
        {
            onConsole?.Invoke(string.Format(ao.kg(-336955166), Address, on));

            List<SOLNOTECBaseDevice> notify;

            lock (zoneLock)
            {
                // isOnline is read and written under zoneLock, so concurrent calls change the
                // state only once.
                if (isOnline == on)
                    return;

                isOnline = on;

                foreach (var zone in zones)
                    zone.isAvailable = on && zone.isListed;

                foreach (var pattern in patterns)
                    pattern.isAvailable = on && pattern.isSaved;

                notify = allDevices();
            }

            onConsole?.Invoke(ao.kg(-336956293) + Address + ao.kg(-336956588) + (on ? ao.kg(-336955248) : ao.kg(-336955258)));

            foreach (var device in notify)
                notifyUpdate(device);
        }

        /// <summary>
        /// Zones come first and patterns second, in their insertion order.
        /// </summary>
        private List<SOLNOTECBaseDevice> allDevices()
        {
            onConsole?.Invoke(ao.kg(-336955229));

            lock (zoneLock)
            {
                return zones.Cast<SOLNOTECBaseDevice>().Concat(patterns).ToList();
            }
        }

        /// <summary>
        /// Announces each device only once. Marking it in notified under the lock keeps two
        /// concurrent callers from both adding it.
        /// </summary>
        private void addDevices()
        {
            onConsole?.Invoke(ao.kg(-336955058));

            List<SOLNOTECBaseDevice> add;

            lock (zoneLock)
            {
                // allDevices takes zoneLock again; Monitor locks are re-entrant on the same
                // thread.
                add = allDevices().Where(device => !notified.Contains(device)).ToList();
                notified.AddRange(add);
            }

            foreach (var device in add)
            {
                if (!disposed)
                    onAdd?.Invoke(device);
            }
        }

        /// <summary>
        /// onUpdate is skipped for devices that were never passed to onAdd. Those devices are
        /// announced later by addDevices with their current state.
        /// </summary>
        private void notifyUpdate(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(string.Format(ao.kg(-336955032), device));

            bool notify;

            lock (zoneLock)
                notify = notified.Contains(device);

            if (notify && !disposed)
                onUpdate?.Invoke(device);
        }

        /// <summary>
        /// Runs the same requests as a zone-poll timeout, straight away.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke(ao.kg(-336955121));

            if (!disposed)
                pollTimedout();
        }

        /// <summary>
        /// True only for a saved pattern with exactly this path. A null or empty path always gives
        /// false.
        /// </summary>
        internal bool hasLook(string path)
        {
            onConsole?.Invoke(ao.kg(-336955094) + path + ao.kg(-336954510));

            if (string.IsNullOrEmpty(path))
                return false;

            lock (zoneLock)
            {
                return patterns.Any(pattern => pattern.Path == path && pattern.isSaved);
            }
        }

        /// <summary>
        /// Refuses to activate by path alone when no saved pattern has that path. A look passed in
        /// takes precedence over the path.
        /// </summary>
        internal bool queue(IEnumerable<string> zones, bool active, string path, JObject look)
        {
            onConsole?.Invoke(string.Format(ao.kg(-336954935), active, path));

            if (active && look == null && !hasLook(path))
            {
                onConsole?.Invoke(ao.kg(-336954898) + path + ao.kg(-336954998));
                return false;
            }

            // Activating with a look sends an empty path and the compact JSON look, activating by
            // path sends the path and an empty look, and deactivating sends both empty with active
            // set to 0.
            JObject data = new JObject
            {
                {
                    ao.kg(-336955373), active && look == null ? path : string.Empty
                },
                {
                    ao.kg(-336955352), active && look != null ? look.ToString(Formatting.None) : string.Empty
                },
                {
                    ao.kg(-336955284), string.Empty
                },
                {
                    ao.kg(-336955385), active ? 1 : 0
                },
                {
                    ao.kg(-336955309), new JArray(zones.ToArray())
                }
            };

            bool result = send(new JObject
            {
                { ao.kg(-336954647), ao.kg(-336954948) },
                { ao.kg(-336954706), data }
            });

            // A false result means no connection was available, and it is logged and passed back
            // to the caller.
            if (!result)
                onConsole?.Invoke(ao.kg(-336956293) + Address + ao.kg(-336953780));

            return result;
        }

        /// <summary>
        /// Applies a saved pattern to every listed zone. Local zone state changes only after the
        /// command was actually sent.
        /// </summary>
        internal void recall(JellyFishPattern pattern)
        {
            onConsole?.Invoke(ao.kg(-336953748) + pattern.Path + ao.kg(-336954510));

            if (!pattern.isSaved)
                return;

            var listedZones = Zones.Where(z => z.isListed).ToList();

            if (listedZones.Count == 0)
                return;

            if (!queue(listedZones.Select(zone => zone.Name), true, pattern.Path, null))
                return;

            JObject cached = getLook(pattern.Path);

            foreach (JellyFishZone z in listedZones)
            {
                var oldString = z.ToString();

                // With no cached look, zones get the path first, and loadLook's reply reaches them
                // later through readPattern.
                z.withSOLNOTECName(true, pattern.Path, cached);

                if (z.ToString() != oldString)
                    notifyUpdate(z);
            }

            if (cached == null)
                loadLook(pattern.Path);
        }

        /// <summary>
        /// Sends nothing to the controller. It only reports the zone's current state to onUpdate
        /// once the zone has been announced.
        /// </summary>
        internal void queue(JellyFishZone zone)
        {
            onConsole?.Invoke(ao.kg(-336953848) + zone.Name);

            notifyUpdate(zone);
        }

        /// <summary>
        /// Passes exceptions from zone polling unchanged to the owner's onException.
        /// </summary>
        private void pollException(string message, Exception e)
        {
            onException?.Invoke(message, e);
        }

        /// <summary>
        /// Passes exceptions from heartbeat polling unchanged to the owner's onException.
        /// </summary>
        private void heartbeatException(string message, Exception e)
        {
            onException?.Invoke(message, e);
        }
    }
}
