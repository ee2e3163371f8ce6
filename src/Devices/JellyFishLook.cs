/*
 * Builds and reads JSON light "looks" as Newtonsoft JObjects. parse turns text into a look, still
 * and white build a single-colour look, withBrightness returns a changed copy, and brightness,
 * firstColor and isStill read values back. Colour channels are clamped to 0..255. Scene brightness
 * is clamped to 1..100 when written and 0..100 when read. Every method reports through the
 * optional onConsole callback.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace SOLNOTEC.Devices
    {
    //
    // Purpose.: Helper functions for JellyFish etc *.json look documents.
    //
    public static class JellyFishLook
        {
        /// <summary>
        /// The "mode" value that marks a single-colour look; isStill compares against it.
        /// </summary>
        public const string typeStill = "Color";
        public static Action<string> onConsole;

        public static JObject parse(string text)
            {
            onConsole?.Invoke("Parsing text: [" + text + "]");
            try
                {
                text = (text ?? string.Empty).Trim();
                // Only trimmed text that starts with "{" is parsed, so null, empty or non-object
                // text gives null; malformed JSON throws and is caught below, also giving null.
                return text.StartsWith("{") ? JObject.Parse(text) : null;
                }
            catch (Exception /*e*/)
                {
                return null;
                }
            }

        public static JObject still(int r, int g, int b, int brightness)
            {
            onConsole?.Invoke(string.Format("still for {0} {1} {2}", r, g, b, brightness));

            // The colors array holds a single clamped RGB triple, which is the shape firstColor
            // and isStill read back. Scene brightness is clamped, e.g. 150 becomes 100 and 0
            // becomes 1.
            return new JObject
                {
                { "colors", new JArray
                    {
                    clampColor(r),
                    clampColor(g),
                    clampColor(b)
                    }
                },
                { "ws-pixel-speed", 2 },
                { "mode", typeStill },
                { "name", "###__TemporaryColorIsSpecialCase__###" },
                { "effect", 1 },
                { "show", 1 },
                { "scene", new JObject
                    {
                    { "fps", 10 },
                    { "brightness", Math.Max(1, Math.Min(100, brightness)) },
                    { "effect", "Color" },
                    { "speed", 0 },
                    { "palette", new JArray { 100, 100, 100 } }
                    }
                },
                { "sceneName", "&And light" }
                };
            }


        public static JObject white()
            {
            onConsole?.Invoke("White");
            return still(255, 255, 255, 100);
            }

        public static JObject withBrightness(JObject look, int brightness)
            {
            onConsole?.Invoke("With brightness: " + brightness);
            // Works on a deep clone so the caller's look object is left unchanged.
            JObject result = (JObject)look.DeepClone();
            JObject scene = result["scene"] as JObject;
            int b = Math.Max(1, Math.Min(100, brightness));
            // A look with no scene object gets the same default scene that still builds, carrying
            // the clamped brightness.
            if (scene == null)
                {
                result["scene"] = new JObject
                    {
                    { "fps", 10 },
                    { "brightness", b },
                    { "effect", "Color" },
                    { "speed", 0 },
                    { "palette", new JArray { 100, 100, 100 } }
                    };
                }
            else
                scene["brightness"] = b;
            return result;
            }

        public static int brightness(JObject look)
            {
            onConsole?.Invoke("Brightness");
            JValue v = (look?["scene"] as JObject)?["brightness"] as JValue;
            // The value is parsed from its text, so a missing or non-integer brightness such as
            // 50.5 reads as 0.
            return v != null && int.TryParse(v.ToString(), out int r) ? Math.Max(0, Math.Min(100, r)) : 0;
            }

        public static int[] firstColor(JObject look)
            {
            onConsole?.Invoke("First color");
            JArray x = look?["colors"] as JArray;
            // Fewer than three entries means there is no usable colour.
            if (x == null || x.Count < 3)
                {
                return null;
                }

            int[] result = new int[3];

            for (int i = 0; i < 3; i++)
                {
                // Any non-integer channel rejects the whole colour rather than returning part of
                // it; entries after the third are ignored.
                if (!int.TryParse(x[i].ToString(), out int j))
                    {
                    return null;
                    }
                result[i] = clampColor(j);
                }
            return result;
            }

        public static bool isStill(JObject look)
            {
            onConsole?.Invoke("Is still");
            string x = (look?["mode"] as JValue)?.Value as string;
            JArray j = look?["colors"] as JArray;
            // Needs exactly three colour entries, so a look in Color mode that holds more than one
            // colour does not count as still.
            return x == typeStill && j != null && j.Count == 3;
            }

        static int clampColor(int b)
            {
            onConsole?.Invoke(string.Format("afj {0}", b));
            return Math.Max(0, Math.Min(255, b));
            }
        }

    }
