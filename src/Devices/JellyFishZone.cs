using SOLNOTEC.BaseClass;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Devices {
    public class JellyFishZone : SOLNOTECLightDevice {
        /// <summary>
        /// Saturation below this value, while a file or a non-still look is active, is treated as a
        /// level-only change so the pattern is kept.
        /// </summary>
        public const double whiteBelow = 0.02;

        SOLNOTECJellyFish _owner;
        string _filepath = string.Empty;
        JObject _look;
        bool _isListed = true;
        readonly object _lock = new object();
        /// <summary>
        /// Last on level as a fraction in 0.01..1, restored by setOn and reported while on; starts
        /// at full.
        /// </summary>
        double _lastOn = 1;

        internal JellyFishZone(SOLNOTECJellyFish owner, string name) {
            _owner = owner;

            ID = "zone_" + name;
            Name = name;

            Address = owner.Address;
            Manufacturer = "Bluewave Controls";
            Model = "JF-RVB VAR Zone";

            isDimmable = true;
            isColor = true;
            isCCT = false;
            Mode = SOLNOTECLightMode.hsv;

            isAvailable = true;
            isInitialized = true;

            // Sets the colour fields to white without storing a look, so Look stays null and File
            // empty until a report or command arrives.
            H_S_I(JellyFishLook.white());
            }

        public SOLNOTECJellyFish Owner { get { return _owner; } }
        public string File { get { return _filepath; } }
        void setFile(string v) { _filepath = v; }
        public JObject Look { get { return _look; } }
        void setLook(JObject v) { _look = v; }
        public bool isListed { get { return _isListed; } }
        internal void setListed(bool v) { _isListed = v; }

        public override string ToString() {
            return string.Format(
                "ID: {0}{1}, On: {2}, On [I]: {3}, File: {4}, Color: {5} | {6}",
                this.ID,
                isAvailable ? string.Empty : ", Unavailable",
                isOn ? "Yes" : "No",
                _lastOn,
                File, H, S
                );
            }

        internal void withSOLNOTECName(bool on, string filepath, JObject look) {
            onConsole?.Invoke(string.Format("ID: {0} - withSOLNOTECName - on: {1} - filepath: {2} - look: {3}", ID, on, filepath, look != null));
            lock (_lock) {
                filepath = filepath ?? string.Empty;
                // When only a file path is reported, the owner's cached look for that file is
                // used.
                if (look == null && filepath != string.Empty)
                    look = Owner.getLook(filepath);

                // A new file whose look could not be loaded drops the old look, so stale colours
                // are not shown under the new file. withSOLNOTECLook can fill it in later.
                if (look == null && filepath != string.Empty && filepath != File)
                    setLook(null);

                setFile(filepath);

                // A look is applied when the zone is on, or when no look is held yet; while off,
                // an existing look is kept. A brightness of 40 while on sets _lastOn to 0.4, and a
                // brightness of 0 leaves _lastOn unchanged.
                if (look != null && (on || Look == null)) {
                    setLook(look);
                    H_S_I(look);

                    int brightness = JellyFishLook.brightness(look);
                    if (on && brightness > 0)
                        _lastOn = brightness / 100.0;
                    }

                isOn = on;
                I = on ? _lastOn : 0;
                }
            }

        internal void withSOLNOTECLook(string filepath, JObject look) {
            onConsole?.Invoke("ID: " + ID + " - withSOLNOTECLook - filepath: " + filepath);
            lock (_lock) {
                // Fills in only the look for the file currently held, and only while no look is
                // held; any other report is ignored.
                if (File != filepath || Look != null)
                    return;

                setLook((JObject)look.DeepClone());
                H_S_I(Look);

                int brightness = JellyFishLook.brightness(Look);
                if (isOn && brightness > 0)
                    {
                    _lastOn = brightness / 100.0;
                    I = _lastOn;
                    }
                }
            }

        void H_S_I(JObject look) {
            onConsole?.Invoke("ID: " + ID + " H_S_I");
            int[] rgb = JellyFishLook.firstColor(look);
            if (rgb == null)
                return;

            // Level is saved and restored around the colour conversion so that a colour change
            // never changes the dim level.
            double i = I;// Maintain level
            R = (short)rgb[0];
            G = (short)rgb[1];
            B = (short)rgb[2];
            // All-black skips the conversion, so H and S keep their previous values.
            if (R + G + B > 0)
                RGBtoHSV(this);

            Mode = SOLNOTECLightMode.hsv;
            I = i; // Restore level
            }


        public override void setOn() {
            onConsole?.Invoke("ID: " + ID + " setOn");

            bool setsent;
            lock (_lock) {
                // The send decision is made under the lock; the owner is notified afterwards,
                // outside it.
                setsent = trySetOn(_lastOn);
                }

            if (setsent)
                Owner.queue(this);
            }

        public override void setOff() {
            onConsole?.Invoke("ID: " + ID + " setOff");

            lock (_lock) {
                // Sends an off command with no file and no look; if the owner refuses it, the zone
                // keeps its state.
                if (!Owner.queue(new[] { Name }, false, string.Empty, null))
                    return;

                isOn = false;
                I = 0;
                }

            // Outside the lock, like every other notification to the owner.
            Owner.queue(this);
            }

        public void setToggle() {
            onConsole?.Invoke("ID: " + ID + " setToggle");
            if (isOn)
                setOff();
            else
                setOn();
            }

        public override void setI() {
            onConsole?.Invoke(string.Format("ID: {0} - setI: {1}", ID, I));
            setLevel(I);
            }

        void setLevel(double nextOn) {

            onConsole?.Invoke(string.Format("ID: {0} - setOn: {1}", ID, nextOn));
            // A level of zero or below turns the zone off instead of dimming it.
            if (nextOn <= 0) {
                setOff();
                return;
                }

            bool setsent;
            lock (_lock) {
                setsent = trySetOn(nextOn);
                }
            if (setsent)
                Owner.queue(this);
            }

        public override void setH() {
            onConsole?.Invoke("ID: " + ID + " setH");
            applyHSV();
            }

        public override void setS() {
            onConsole?.Invoke("ID: " + ID + " setS");
            applyHSV();
            }

        public override void setHSV() {
            onConsole?.Invoke("ID: " + ID + " setHSV");
            applyHSV();
            }

        public override void setT() {
            onConsole?.Invoke("ID: " + ID + " setT");
            setTV(I);
            }

        public override void setTV() {
            onConsole?.Invoke("ID: " + ID + " setTV");
            setTV(I);
            }

        public override void setRGB() {
            onConsole?.Invoke(string.Format("ID: {0} - setRGB: {1}, {2}, {3}", ID, R, G, B));
            double i = I;
            RGBtoHSV(this);
            I = i;
            applyHSV();
            }

        bool trySetOn(double on) {
            onConsole?.Invoke(string.Format("ID: {0} - setOn: {1}", ID, on));
            return trySetOn(on, Look, File);
            }

        bool trySetOn(double on, JObject look, string filepath) {
            onConsole?.Invoke(string.Format("ID: {0} - setOn: {1}", ID, on));
            // Level clamped to 0.01..1, e.g. 1.5 becomes 1 and 0.004 becomes 0.01, so an on
            // command never carries zero.
            double i = Math.Max(0.01, Math.Min(1.0, on));
            // Without a held look or an owner-loaded look for the file, the zone falls back to
            // white with no file.
            if (look == null && !Owner.hasLook(filepath)) {
                filepath = string.Empty;
                look = JellyFishLook.white();
                }
            if (look == null) {
                // The owner has the file's look, so only the file path is sent and the owner
                // applies the level.
                if (!Owner.queue(new[] { Name }, true, filepath, null))
                    return false;
                setFile(filepath);
                setLook(null);
                // The file's look has not loaded, so the level is only kept, for I and setOn.
                _lastOn = i;
                }
            else {
                // Brightness is the level in percent, e.g. i = 0.456 gives 46.
                look = JellyFishLook.withBrightness(look, (int)Math.Round(i * 100.0));
                if (!Owner.queue(new[] { Name }, true, string.Empty, look))
                    return false;
                // File is cleared because the look just sent is inline, not the file.
                setFile(string.Empty);
                setLook(look);
                _lastOn = i;
                H_S_I(look);
                }

            isOn = true;
            I = _lastOn;
            return true;
            }

        //==============================

        void applyHSV() {
            onConsole?.Invoke(string.Format("ID: {0} - setHSV: {1}, {2}, {3}", ID, H, S, I));
            bool setsent;
            double h2, s2, i2;

            h2 = H;
            s2 = S;
            i2 = I;
            setsent = false;

            lock (_lock) {
                // Applies while a file or a non-still look is active. A request whose hue and
                // saturation match the look's first colour, or whose saturation is below
                // whiteBelow, changes only the level so the pattern is kept.
                if (File != string.Empty || Look != null && !JellyFishLook.isStill(Look)) {
                    int[] rgb = JellyFishLook.firstColor(Look);
                    bool hsclose = false;
                    if (rgb != null) {
                        SOLNOTECLightDevice x = new SOLNOTECLightDevice { R = (short)rgb[0], G = (short)rgb[1], B = (short)rgb[2] };
                        RGBtoHSV(x);
                        double d = Math.Abs(h2 - x.H);
                        // Hue wraps at 1, e.g. 0.998 against 0.001 gives d = 0.997 and 1 - d =
                        // 0.003, which counts as close.
                        hsclose = (Math.Min(d, 1 - d) < 0.005) && (Math.Abs(s2 - x.S) < 0.005);
                        }

                    if ((s2 < whiteBelow) | hsclose) {
                        setsent = setTV_inner(i2);
                        if (setsent)
                            Owner.queue(this);
                        return;
                        }
                    }

                // Converting at full intensity puts only hue and saturation into the RGB values;
                // the level travels as the look's brightness.
                SOLNOTECLightDevice y = new SOLNOTECLightDevice { H = h2, S = s2, I = 1.0, Mode = SOLNOTECLightMode.hsv };
                HSVtoRGB(y);
                JObject look = JellyFishLook.still(y.R, y.G, y.B, (int)Math.Round(_lastOn * 100));

                // With a level above zero, or while on, the new colour is sent. Otherwise it is
                // only stored, so the zone reports the colour without lighting.
                if (i2 > 0 || isOn) {
                    setsent = trySetOn(i2 > 0 ? i2 : _lastOn, look, string.Empty);
                    }
                else { // If never turned on then no LED change so inform server of the item state
                    setFile(string.Empty);
                    setLook(look);
                    H_S_I(look);
                    I = 0.0;
                    }

                // H and S are restored because H_S_I recomputes them from the rounded RGB values.
                H = h2;
                S = s2;
                if (setsent == false)
                    I = isOn ? _lastOn : 0;
                }

            if (setsent)
                Owner.queue(this);
            }

        void setTV(double v) {
            onConsole?.Invoke(string.Format("ID: {0} - setTV: {1}", ID, v));
            bool setsent;

            lock (_lock) {
                setsent = setTV_inner(v);
                }

            if (setsent)
                Owner.queue(this);
            }

        bool setTV_inner(double v) {
            onConsole?.Invoke(string.Format("ID: {0} - setTV_inner: {1}", ID, v));
            Mode = SOLNOTECLightMode.hsv;

            if (v > 0) {
                return trySetOn(v);
                }

            // A level of zero or below here does not turn the zone off.
            I = isOn ? _lastOn : 0; // Keep level and look
            return false;
            }
        }

    }
