using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;
using System.IO;

namespace SOLNOTEC.Devices {
    public class JellyFishPattern : SOLNOTECButtonDevice {
        SOLNOTECJellyFish _owner;
        string _folder;
        string _title;
        bool _isSaved = true;

        /// <summary>
        /// ID and Name both join folder and title with a backslash: folder "A" and title "B" give
        /// ID "look_A\B". Address is copied from the owner.
        /// </summary>
        internal JellyFishPattern(SOLNOTECJellyFish owner, string folder, string title) {
            _owner = owner;
            _folder = folder;
            _title = title;
            ID = "look_" + Path;
            Name = folder + "\\" + title;

            Address = owner.Address;
            Manufacturer = "Bluewave Controls";
            Model = "JF-RVB VAR";

            isAvailable = true;
            isInitialized = true;
        }

        public SOLNOTECJellyFish Owner { get { return _owner; } }
        public string Folder { get { return _folder; } }
        public string Title { get { return _title; } }
        public string Path { get { return Folder + "\\" + Title; } }
        public bool isSaved { get { return _isSaved; } }
        internal void setSaved(bool v) { _isSaved = v; }


        public override string ToString() {
            return "ID: " + ID + ", Name: " + Name + (isAvailable ? string.Empty : ", Unavailable");
        }


        /// <summary>
        /// A press only hands this pattern to the owner. No local state, including isSaved, changes
        /// here.
        /// </summary>
        public override void setPress() {
            onConsole?.Invoke("Set press: " + Name);
            Owner.recall(this);
        }
        }

    }
