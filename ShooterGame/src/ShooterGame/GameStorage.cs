/*
 * Tracks a player's progress and saves and loads it as an encoded XML string in the platform
 * storage container. SaveGame and LoadGame mark their state PROCESSING, record the file name, and
 * queue work on the storage IO queue. The queued methods serialize or deserialize SaveGameData and
 * set the state to PROCESSED or FAILED. On success they queue the save or load event onto the main
 * task queue. Between these operations, the level, experience and score members derive their
 * values from the current SaveGameData.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;
using XmlLib;
using System.Xml.Serialization;
using System.IO;

namespace ShooterGame
{
    public class GameStorage
    {
        /// <summary>
        /// INVALID before any request or after ClearData, PROCESSING from the request until the IO
        /// task ends, then PROCESSED or FAILED.
        /// </summary>
        public enum StorageState { INVALID, PROCESSING, PROCESSED, FAILED };

        private Game game = null;
        private StorageState loadState;
        public StorageState LoadedState { get { return loadState; } }
        private StorageState saveState;
        public StorageState SavedState { get { return saveState; } }
 
        public bool IsLoaded { get { return loadState == StorageState.PROCESSED; } }
        public bool LoadFailed { get { return loadState == StorageState.FAILED; } }
        public bool IsSaved { get { return saveState == StorageState.PROCESSED; } }
        public bool SaveFailed { get { return saveState == StorageState.FAILED; } }

        /// <summary>
        /// True while either a save or a load is queued or in progress.
        /// </summary>
        public bool IsRunning { get { return loadState == StorageState.PROCESSING || saveState == StorageState.PROCESSING; } }

        /// <summary>
        /// Serialized with XmlSerializer, so its public fields and read-write properties form the
        /// saved XML and the parameterless constructor is used on load.
        /// </summary>
        public class SaveGameData
        {
            public const int NUM_MAPS = 4;

            public int trophies;
            public int mapsUnlocked = 0;
            public int lastMapPlayed = 0;
            public bool thankedForPurchase = false;
            public int experience = 0;
            public int credits = 0;

            public double distanceTraveled = 0.0;
            public int asteroidsKilled = 0;
            public int enemiesKilled = 0;
            public int bulletsDodged = 0;
            [XmlIgnore]
            public TimeSpan totalPlayTime = TimeSpan.FromSeconds(0);
            /// <summary>
            /// The TimeSpan field is excluded from XML and carried instead as its ToString text
            /// under the element totalPlayTime, parsed back with TimeSpan.Parse.
            /// </summary>
            [XmlElement("totalPlayTime")]
            public string SerializeTotalPlayTime
            {
                get { return totalPlayTime.ToString(); }
                set { totalPlayTime = TimeSpan.Parse(value); }
            }

            /// <summary>
            /// Days appear only when nonzero: 1 day 2h 3m 4s gives "01d:02h:03m:04s", while 2h 3m
            /// 4s gives "02h:03m:04s".
            /// </summary>
            public string TotalPlayTimeString
            {
                get
                {
                    string str = string.Empty;
                    if (totalPlayTime.Days > 0)
                        str += totalPlayTime.Days.ToString("00") + "d:";

                    str += totalPlayTime.Hours.ToString("00") + "h:";
                    str += totalPlayTime.Minutes.ToString("00") + "m:";
                    str += totalPlayTime.Seconds.ToString("00") + "s";

                    return str;
                }
            }

            public struct Perks
            {
                public int weaponSpread;
                public int weaponEnergy;
                public int weaponRateOfFire;

                public int overdriveBoost;
                public int overdriveBomb;
                public int overdriveShield;
                public int overdriveOverclock;

                public int augmentSpeed;
                public int augmentRegen;
                public int augmentScore;
                public int augmentInvincibility;
                public int augmentVortex;
                public int augmentVengeance;

                /// <summary>
                /// Zeroes every perk level; Empty is built with it as the starting value for new
                /// save data.
                /// </summary>
                private Perks(int unused)
                {
                    weaponSpread = 0;
                    weaponEnergy = 0;
                    weaponRateOfFire = 0;

                    overdriveBoost = 0;
                    overdriveBomb = 0;
                    overdriveShield = 0;
                    overdriveOverclock = 0;

                    augmentSpeed = 0;
                    augmentRegen = 0;
                    augmentScore = 0;
                    augmentInvincibility = 0;
                    augmentVortex = 0;
                    augmentVengeance = 0;
                }

                public static Perks Empty = new Perks(0);
            }

            /// <summary>
            /// Perks is a struct, so assigning Perks.Empty copies its values into this field.
            /// </summary>
            public SaveGameData.Perks upgrades;

            public struct PerkLimits
            {
                public const int SPREAD = 3;
                public const int ENERGY = 3;
                public const int RATEOFFIRE = 2;

                public const int BOOST = 4;
                public const int BOMB = 4;
                public const int SHIELD = 4;
                public const int OVERCLOCK = 4;

                public const int SPEED = 3;
                public const int REGEN = 3;
                public const int SCORE = 2;
                public const int INVINCIBILITY = 3;
                public const int VORTEX = 3;
                public const int VENGEANCE = 2;

                /// <summary>
                /// Equals the sum of the per-perk limits above, 8 + 16 + 16 = 40, and caps
                /// PlayerLevel.
                /// </summary>
                public const int TOTALPERKS = 40;
            }

            public SaveGameData()
            {
                upgrades = Perks.Empty;
            }

            public bool TrophyUnlocked(TrophyTracker.TrophyID id)
            {
                // Each trophy owns one bit of the trophies int, at position (int)id; for example
                // id 3 tests mask 8.
                return ((trophies & (1 << (int)(id))) != 0);
            }

            public void UnlockTrophy(TrophyTracker.TrophyID id)
            {
                trophies |= (1 << (int)(id));
            }

            /// <summary>
            /// Adds the points of every trophy in TrophyMap whose bit is set.
            /// </summary>
            public int GetUnlockedPoints()
            {
                int unlockedPoints = 0;

                foreach (string key in TrophyTracker.TrophyMap.Keys)
                {
                    TrophyTracker.Trophy t = TrophyTracker.TrophyMap[key];
                    if (TrophyUnlocked(t.id))
                        unlockedPoints += t.points;
                }

                return unlockedPoints;
            }
        }

        /// <summary>
        /// Level is the credit count plus every perk level; for example 2 credits with spread 1 and
        /// regen 2 gives level 5.
        /// </summary>
        public int PlayerLevel { 
            get 
            { 
                // 1 level for every credit
                int level = gamedata.credits;
                
                // 1 level for every upgrade obtained
                level += gamedata.upgrades.weaponSpread;
                level += gamedata.upgrades.weaponEnergy;
                level += gamedata.upgrades.weaponRateOfFire;
                
                level += gamedata.upgrades.overdriveBoost;
                level += gamedata.upgrades.overdriveBomb;
                level += gamedata.upgrades.overdriveShield;
                level += gamedata.upgrades.overdriveOverclock;

                level += gamedata.upgrades.augmentSpeed;
                level += gamedata.upgrades.augmentRegen;
                level += gamedata.upgrades.augmentScore;
                level += gamedata.upgrades.augmentInvincibility;
                level += gamedata.upgrades.augmentVortex;
                level += gamedata.upgrades.augmentVengeance;

                return level; 
            } 
        }

        public int PlayerNextLevelXP { get { return GetLevelXP(PlayerLevel); } }
        public bool PlayerLimitReached { get { return PlayerLevel >= SaveGameData.PerkLimits.TOTALPERKS; } }

        /// <summary>
        /// Maps level onto a log curve from 10,000 to 200,000 XP. Level 0 gives log10(1) = 0, so
        /// 10,000; level 4 gives log10(1.9) ≈ 0.279, so 62,969, rounded to 60,000; level 20 gives
        /// log10(5.5) ≈ 0.740, so 150,000; level 40 gives 200,000.
        /// </summary>
        public int GetLevelXP(int level)
        {  
            float density = (level / (float)SaveGameData.PerkLimits.TOTALPERKS);
            density = (float)Math.Log10(MathHelper.Lerp(1f, 10f, density));
            density = MathHelper.Clamp(density, 0f, 1f);

            int xp = (int)MathHelper.Lerp(10000f, 200000f, density);
            // Rounds down to a multiple of 10,000.
            xp = xp - (xp % 10000);

            return xp;
        }

        /// <summary>
        /// Returns true when the added XP earns at least one credit. No XP is added once the level
        /// reaches TOTALPERKS.
        /// </summary>
        public bool AddExperience(int xp)
        {
            if (PlayerLevel < SaveGameData.PerkLimits.TOTALPERKS)
            {
                // The threshold is read before credits change, so one large gain is split at a
                // single level's cost: 25,000 XP at level 0 (threshold 10,000) gives 2 credits and
                // leaves 5,000 XP.
                int xpNeeded = PlayerNextLevelXP;
                gamedata.experience += xp;

                if (gamedata.experience >= xpNeeded)
                {
                    // this will always be 1 or greater, as we take only the whole XP rounding down
                    gamedata.credits += gamedata.experience / xpNeeded;
                    gamedata.experience = gamedata.experience % xpNeeded;

                    // make sure experience is at least zeroed out once the max level is reached
                    if (PlayerLevel >= SaveGameData.PerkLimits.TOTALPERKS)
                        gamedata.experience = 0;

                    return true;
                }
            }

            return false;
        }

        public event EventHandler GameSaveEvent;
        public event EventHandler GameLoadEvent;

        private string filename;
        private SaveGameData gamedata;
        public SaveGameData GameData { 
            get { return gamedata; }
            set { gamedata = value; }
        }

        public GameStorage(Game gameInstance)
        {
            game = gameInstance;
            ClearData();
        }

        /// <summary>
        /// Scores all progress. It adds the XP thresholds of every level up to and including the
        /// current one, the current experience, and the counters with their weights. Trophy points
        /// and maps count 1,000 each, and dodges and play seconds count 10 each. The total is
        /// summed as uint and capped at nine digits, so it fits in an int.
        /// </summary>
        public int GetValorScore()
        {
            int level = PlayerLevel;
            uint valorScore = 0;

            // Level 0 contributes 10,000, so even a new profile scores at least that.
            for (int i = 0; i <= level; i++)
                valorScore += (uint)(GetLevelXP(i));

            valorScore += (uint)(gamedata.experience);
            valorScore += (uint)(gamedata.mapsUnlocked * 1000);
            valorScore += (uint)(gamedata.distanceTraveled);
            valorScore += (uint)(gamedata.asteroidsKilled);
            valorScore += (uint)(gamedata.enemiesKilled);
            valorScore += (uint)(gamedata.bulletsDodged * 10);
            valorScore += (uint)(gamedata.totalPlayTime.TotalSeconds * 10);
            valorScore += (uint)(gamedata.GetUnlockedPoints() * 1000);

            // 999,999,999
            valorScore = Math.Min(valorScore, 999999999);

            return (int)(valorScore);
        }

        /// <summary>
        /// Runs on the storage IO queue. Any exception or a missing container sets FAILED without
        /// firing the save event, and the container is disposed on every path.
        /// </summary>
        protected void AsyncSaveGame()
        {
            StorageContainer container = FileIO.Storage.GetStorageContainer();
            if (container != null)
            {
                try
                {
                    // Serialize the game data to a file, overwriting any existing file.
                    StringWriter stringwriter = new StringWriter();
                    XmlSerializer serializer = new XmlSerializer(typeof(SaveGameData));
                    serializer.Serialize(stringwriter, this.GameData);
                    string savedata = stringwriter.ToString();

                    savedata = XmlString.EncryptedXML(savedata);

                    // The old file is deleted before CreateFile, so the new save replaces it.
                    if (container.FileExists(this.filename))
                        container.DeleteFile(this.filename);

                    // Create the file.
                    using (Stream stream = container.CreateFile(this.filename))
                    {
                        BinaryWriter writer = new BinaryWriter(stream);
                        // BinaryWriter.Write(string) writes a length prefix, which
                        // BinaryReader.ReadString in AsyncLoadGame reads back.
                        writer.Write(savedata);
                        writer.Close();
                        stream.Close();
                    }

                    this.saveState = StorageState.PROCESSED;
                    // The state is set before the event is queued, so handlers see IsSaved; the
                    // event is raised from the main task queue rather than from this IO task.
                    FileIO.Storage.Instance.QueueMainTask(new FileIO.Storage.Task(() =>
                    {
                        // Fire GameSave event.
                        if (GameSaveEvent != null)
                            GameSaveEvent(this, EventArgs.Empty);
                    }));
                }
                catch (Exception)
                {
                    this.saveState = StorageState.FAILED;
                }
            }
            else
            {
                this.saveState = StorageState.FAILED;
            }

            // Dispose the container, to commit changes.
            if (container != null)
                container.Dispose();
        }

        /// <summary>
        /// Mirrors AsyncSaveGame. It reads the length-prefixed string, decodes it with
        /// XmlString.DecryptXML, and deserializes a new SaveGameData that replaces GameData
        /// entirely.
        /// </summary>
        protected void AsyncLoadGame()
        {
            StorageContainer container = FileIO.Storage.GetStorageContainer();

            // A missing save file counts as a failed load, the same as an unavailable container.
            if (container != null && container.FileExists(this.filename))
            {
                try
                {
                    // Read the data from the file.
                    string savedata;
                    using (Stream stream = container.OpenFile(this.filename, FileMode.Open))
                    {
                        BinaryReader reader = new BinaryReader(stream);
                        savedata = reader.ReadString();

                        savedata = XmlString.DecryptXML(savedata);

                        stream.Close();
                    }

                    // Load settings...
                    XmlSerializer serializer = new XmlSerializer(typeof(SaveGameData));
                    this.GameData = (SaveGameData)serializer.Deserialize(new StringReader(savedata));

                    this.loadState = StorageState.PROCESSED;
                    FileIO.Storage.Instance.QueueMainTask(new FileIO.Storage.Task(() =>
                    {
                        // Fire GameLoad event.
                        if (GameLoadEvent != null)
                            GameLoadEvent(this, EventArgs.Empty);
                    }));
                }
                catch (Exception)
                {
                    this.loadState = StorageState.FAILED;
                }
            }
            else
            {
                this.loadState = StorageState.FAILED;
            }

            // Dispose the container, to commit changes.
            if (container != null)
                container.Dispose();

        }

        /// <summary>
        /// Starts from a fresh profile: both states return to INVALID and the game data returns to
        /// defaults.
        /// </summary>
        public void ClearData()
        {
            this.saveState = StorageState.INVALID;
            this.loadState = StorageState.INVALID;

            this.GameData = new SaveGameData();
        }

        /// <summary>
        /// Uses the signed-in gamer's tag for that controller index, or "Guest.sav" when no gamer
        /// is signed in there.
        /// </summary>
        public string CreateProfileName(PlayerIndex idx)
        {
            SignedInGamer gamer = Gamer.SignedInGamers[idx];

            if (gamer != null)
                return gamer.Gamertag + ".sav";

            return "Guest.sav";
        }

        /// <summary>
        /// Returns without changing any state when the device is unavailable or storage was
        /// refused, so SavedState keeps its previous value.
        /// </summary>
        public void SaveGame(string savefile, SaveGameData data)
        {
            if (!FileIO.Storage.Instance.IsDeviceAvailable)
                return;

            if (FileIO.Storage.Instance.UserRefusedStorage)
                return;

            this.saveState = StorageState.PROCESSING;
            this.filename = savefile;
            // The data object is stored by reference and serialized only when the IO task runs, so
            // changes made before then are included.
            this.GameData = data;

            FileIO.Storage.Instance.QueueIOTask(new FileIO.Storage.Task(() => { AsyncSaveGame(); }));
        }

        /// <summary>
        /// Like SaveGame, it leaves LoadedState untouched when storage cannot be used, and the
        /// queued task reads the file name from the field set here.
        /// </summary>
        public void LoadGame(string loadfile)
        {
            if (!FileIO.Storage.Instance.IsDeviceAvailable)
                return;

            if (FileIO.Storage.Instance.UserRefusedStorage)
                return;

            this.loadState = StorageState.PROCESSING;
            this.filename = loadfile;

            FileIO.Storage.Instance.QueueIOTask(new FileIO.Storage.Task(() => { AsyncLoadGame(); }));
        }
    }

}
