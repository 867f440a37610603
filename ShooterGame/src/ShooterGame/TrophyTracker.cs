/*
 * Keeps the fixed set of achievement trophies and unlocks them from the player's save data.
 * Initialize must run first; it fills a map keyed by short UI names and a list indexed by
 * TrophyID, and UpdateTrophies reads that list to find the text for each popup. UpdateTrophies is
 * meant to be called repeatedly. Each call waits out trial mode, the start screen, loading, busy
 * save storage or an open popup, then unlocks any trophy whose condition is met and queues one
 * unlock screen per newly earned trophy. It reports whether the save data was modified.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace ShooterGame
{
    public static class TrophyTracker
    {
        /// <summary>
        /// Null until Initialize runs, so reading it before then makes GetTrophyIndexByUIName
        /// throw.
        /// </summary>
        public static Dictionary<string, Trophy> TrophyMap { get { return trophyMap; } }

        /// <summary>
        /// Plain value type; copies of it in the map and the list are independent of each other.
        /// </summary>
        public struct Trophy
        {
            public TrophyID id;
            public string titleName;
            public string displayName;
            public string description;
            /// <summary>
            /// Score weight, from 5 for the first trophy up to 50 for Realism.
            /// </summary>
            public int points;
        }

        /// <summary>
        /// Values count up from 0 and are used directly as list indexes. TROPHY_MAX is not a
        /// trophy; it equals the number of real entries, 9.
        /// </summary>
        public enum TrophyID
        {
            TROPHY_EASYA = 0,
            TROPHY_ASTEROID,
            TROPHY_CAMPAIGN,
            TROPHY_GEARHEAD,
            TROPHY_BOSSRUSH,
            TROPHY_BULLETDODGER,
            TROPHY_KILLINGSPREE,
            TROPHY_MARATHON,
            TROPHY_REALISM,
            TROPHY_MAX,
        }

        /// <summary>
        /// False in trial mode, the same test that makes UpdateTrophies do nothing.
        /// </summary>
        public static bool TrophiesEnabled
        {
            get { return !Guide.IsTrialMode; }
        }

        /// <summary>
        /// Looks up a map key such as "EasyA" and returns its TrophyID as an int; for example
        /// "Asteroid" gives 1. An unknown or differently cased key gives -1.
        /// </summary>
        public static int GetTrophyIndexByUIName(string uiname)
        {
            if (TrophyMap.ContainsKey(uiname))
            {
                return (int)TrophyMap[uiname].id;
            }
            return -1;
        }

        private static Dictionary<string, Trophy> trophyMap;
        private static List<Trophy> trophyList;

        public static void Initialize()
        {
            // One struct is reused for every entry. Add stores a copy, so overwriting its fields
            // for the next trophy leaves earlier entries unchanged.
            Trophy e;
            // A new map is made on each call, so calling Initialize twice does not hit Add's
            // duplicate-key exception.
            trophyMap = new Dictionary<string, Trophy>();

            e.titleName = "Easy A";
            e.displayName = "First One is Free";
            e.description = String.Empty;
            e.points = 5;
            e.id = TrophyID.TROPHY_EASYA;
            trophyMap.Add("EasyA", e);

            e.titleName = "Asteroid Smasher";
            e.displayName = "Who Knew It Was So Fun?";
            e.description = String.Empty;
            e.points = 10;
            e.id = TrophyID.TROPHY_ASTEROID;
            trophyMap.Add("Asteroid", e);
            
            e.titleName = "Conquest Complete";
            e.displayName = "Once More with Feeling";
            e.description = String.Empty;
            e.points = 15;
            e.id = TrophyID.TROPHY_CAMPAIGN;
            trophyMap.Add("Campaign", e);

            e.titleName = "Gearhead";
            e.displayName = "Rides, Whips and Hoons";
            e.description = String.Empty;
            e.points = 20;
            e.id = TrophyID.TROPHY_GEARHEAD;
            trophyMap.Add("GearHead", e);

            e.titleName = "Boss Rush";
            e.displayName = "Like a Boss!";
            e.description = String.Empty;
            e.points = 20;
            e.id = TrophyID.TROPHY_BOSSRUSH;
            trophyMap.Add("BossRush", e);
            
            e.titleName = "Bullet Dodger";
            e.displayName = "'Cause He Dodges Bullets'";
            e.description = String.Empty;
            e.points = 20;
            e.id = TrophyID.TROPHY_BULLETDODGER;
            trophyMap.Add("BulletDodger", e);
            
            e.titleName = "Han Shot First";
            e.displayName = "Ask Questions Later";
            e.description = String.Empty;
            e.points = 30;
            e.id = TrophyID.TROPHY_KILLINGSPREE;
            trophyMap.Add("KillingSpree", e);

            e.titleName = "Marathon Runner";
            e.displayName = "Run a Mile in My Shoes";
            e.description = String.Empty;
            e.points = 30;
            e.id = TrophyID.TROPHY_MARATHON;
            trophyMap.Add("Marathon", e);
            
            e.titleName = "Realism Complete";
            e.displayName = "They Said It Was Impossible";
            e.description = String.Empty;
            e.points = 50;
            e.id = TrophyID.TROPHY_REALISM;
            trophyMap.Add("Realism", e);

            trophyList = new List<Trophy>();
            // Capacity only reserves room for the 9 entries; Count still starts at 0.
            trophyList.Capacity = (int)TrophyID.TROPHY_MAX;
            foreach (Trophy t in trophyMap.Values)
            {
                // Each trophy goes in at the index equal to its id, so trophyList[(int)TrophyID.X]
                // returns that trophy.
                trophyList.Insert((int)t.id, t);
            }
        }

        public static bool UpdateTrophies()
        {
            GameStorage gameSave = Program.game.GameSave;
            GameStorage.SaveGameData data = gameSave.GameData;
            PlayerIndex player = Program.game.LocalPlayerIndex;
            bool changed = false;

            // Trial players never unlock anything, and the save data is left untouched.
            if (Guide.IsTrialMode)
            {
                return changed;
            }

            // no popups on the start screen or while loading
            if (Program.game.GameState == LocalGameState.PRESSSTART || Program.game.IsLoading)
            {
                return changed;
            }

            // wait until the save data is idle and has been loaded or saved
            if (gameSave.IsRunning || (!gameSave.IsLoaded && !gameSave.IsSaved))
            {
                return changed;
            }

            // If a popup is already showing, nothing is checked on this call. A later call picks
            // up every pending unlock and queues their screens together.
            if (Program.game.ScreenManager.HasPopup())
            {
                return changed;
            }

            Trophy t;

            // easy A, any kill
            if (data.enemiesKilled + data.asteroidsKilled > 0 && !data.TrophyUnlocked(TrophyID.TROPHY_EASYA))
            {
                data.UnlockTrophy(TrophyID.TROPHY_EASYA);
                t = trophyList[(int)TrophyID.TROPHY_EASYA];
                Program.game.ScreenManager.QueueScreen(new TrophyUnlockScreen(t.displayName, player));
                changed = true;
            }

            // more than 250 asteroids killed
            if (data.asteroidsKilled > 250 && !data.TrophyUnlocked(TrophyID.TROPHY_ASTEROID))
            {
                data.UnlockTrophy(TrophyID.TROPHY_ASTEROID);
                t = trophyList[(int)TrophyID.TROPHY_ASTEROID];
                Program.game.ScreenManager.QueueScreen(new TrophyUnlockScreen(t.displayName, player));
                changed = true;
            }

            // four maps unlocked
            if (data.mapsUnlocked >= GameStorage.SaveGameData.NUM_MAPS && !data.TrophyUnlocked(TrophyID.TROPHY_CAMPAIGN))
            {
                data.UnlockTrophy(TrophyID.TROPHY_CAMPAIGN);
                t = trophyList[(int)TrophyID.TROPHY_CAMPAIGN];
                Program.game.ScreenManager.QueueScreen(new TrophyUnlockScreen(t.displayName, player));
                changed = true;
            }

            // player limit reached
            if (gameSave.PlayerLimitReached && !data.TrophyUnlocked(TrophyID.TROPHY_GEARHEAD))
            {
                data.UnlockTrophy(TrophyID.TROPHY_GEARHEAD);
                t = trophyList[(int)TrophyID.TROPHY_GEARHEAD];
                Program.game.ScreenManager.QueueScreen(new TrophyUnlockScreen(t.displayName, player));
                changed = true;
            }

            // reach wave 4 in boss rush
            bool canDoBossRush = (GameSpawn.CurrentWave >= 4 && Program.game.GameMode == LocalGameMode.BOSSRUSH);
            if (canDoBossRush && !data.TrophyUnlocked(TrophyID.TROPHY_BOSSRUSH))
            {
                data.UnlockTrophy(TrophyID.TROPHY_BOSSRUSH);
                t = trophyList[(int)TrophyID.TROPHY_BOSSRUSH];
                Program.game.ScreenManager.QueueScreen(new TrophyUnlockScreen(t.displayName, player));
                changed = true;
            }

            // dodge 100 bullets
            if (data.bulletsDodged >= 100 && !data.TrophyUnlocked(TrophyID.TROPHY_BULLETDODGER))
            {
                data.UnlockTrophy(TrophyID.TROPHY_BULLETDODGER);
                t = trophyList[(int)TrophyID.TROPHY_BULLETDODGER];
                Program.game.ScreenManager.QueueScreen(new TrophyUnlockScreen(t.displayName, player));
                changed = true;
            }

            // kill 2012 enemies
            if (data.enemiesKilled >= 2012 && !data.TrophyUnlocked(TrophyID.TROPHY_KILLINGSPREE))
            {
                data.UnlockTrophy(TrophyID.TROPHY_KILLINGSPREE);
                t = trophyList[(int)TrophyID.TROPHY_KILLINGSPREE];
                Program.game.ScreenManager.QueueScreen(new TrophyUnlockScreen(t.displayName, player));
                changed = true;
            }

            // traveled a lot
            if (data.distanceTraveled >= 8192.0 && !data.TrophyUnlocked(TrophyID.TROPHY_MARATHON))
            {
                data.UnlockTrophy(TrophyID.TROPHY_MARATHON);
                t = trophyList[(int)TrophyID.TROPHY_MARATHON];
                Program.game.ScreenManager.QueueScreen(new TrophyUnlockScreen(t.displayName, player));
                changed = true;
            }

            // reach wave 9 in realism
            bool canDoRealism = (GameSpawn.CurrentWave >= 9 && Program.game.GameMode == LocalGameMode.REALISM);
            if (canDoRealism && !data.TrophyUnlocked(TrophyID.TROPHY_REALISM))
            {
                data.UnlockTrophy(TrophyID.TROPHY_REALISM);
                t = trophyList[(int)TrophyID.TROPHY_REALISM];
                Program.game.ScreenManager.QueueScreen(new TrophyUnlockScreen(t.displayName, player));
                changed = true;
            }

            // thank the player for the purchase
            if (!data.thankedForPurchase && !Guide.IsTrialMode && FileIO.Storage.Instance.IsDeviceAvailable && !FileIO.Storage.Instance.UserRefusedStorage)
            {
                AudioManager.PlayCue("ThanksForPurchase");
                data.thankedForPurchase = true;
                data.credits += 2;
                changed = true;
            }

            // Returns true when any trophy, credit or flag in the save data changed during this
            // call.
            return (Guide.IsTrialMode) ? false : changed;
        }

        public static void Restart()
        {
        }
    }
}
