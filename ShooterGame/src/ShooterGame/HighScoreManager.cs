/*
 * Records and queries local high scores through HighScoreStorage.Instance, keyed by the signed-in
 * gamertag or "Guest". It labels each score's game type with a string looked up from the
 * GameTypeFilter value. The constructor creates the storage, attaches the Network and shares
 * scores; scores are shared again whenever a session disconnects.
 */
using Highscores2;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using System;

using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Graphics;

namespace ShooterGame
{
    public class HighScoreManager
    {
        /// <summary>
        /// The numeric values index the gametypes array, and LocalGameMode values are cast straight
        /// to this type, so the two orderings must stay aligned.
        /// </summary>
        public enum GameTypeFilter
        {
            CONQUEST = 0,
            ARCADE = 1,
            REALISM = 2,
            CHAOS = 3,
            BOSS_RUSH = 4,
            ANY = 5,
        }

        public class HighscoreText
        {
            public string gameTypeName;
            public string resultHeader;

            public string gamerTags;
            public string gameTypes;
            public string dates;
            public string highscores;
        }

        /// <summary>
        /// Indexed by GameTypeFilter value; for example, BOSS_RUSH (4) gives "Boss Rush".
        /// </summary>
        string[] gametypes = { "Conquest", "Arcade", "Realism", "Chaos", "Boss Rush", "Any" };
        Retribution game;

        public Highscore MostRecent
        {
            get
            {
                // When no gamer is signed in on the local index, this uses the same "Guest" name
                // that AddHighscore stores under, so guest scores are found.
                Gamer g = Gamer.SignedInGamers[game.LocalPlayerIndex];
                string name = g == null ? "Guest" : g.Gamertag;
                Highscores2.Highscore score = HighScoreStorage.Instance.QueryMostRecent(name, null, false);
                if (score == null)
                {
                    // With no stored score, it returns a zero score for the local player instead
                    // of null.
                    score = new Highscores2.Highscore(game.LocalPlayerIndex, 0);
                }
                return score;
            }
        }
        public Highscores2.Highscore HighestLocalScore
        {
            get
            {
                Gamer g = Gamer.SignedInGamers[game.LocalPlayerIndex];
                string name = g == null ? "Guest" : g.Gamertag;
                // The query is filtered by player name and by the label of the current game mode,
                // and the first returned entry is used.
                Highscores2.Highscore[] scores = HighScoreStorage.Instance.QueryHighscores(name, GetGameTypeFilterName((GameTypeFilter)game.GameMode, ""), null, null, false, 1, null);
                if (scores == null || scores.Length <= 0)
                {
                    return new Highscores2.Highscore(game.LocalPlayerIndex, 0);
                }

                return scores[0];
            }
        }

        public HighScoreManager(Retribution gameclass)
        {
            game = gameclass;
            
            // The local variable is not kept; the properties and AddHighscore reach storage
            // through HighScoreStorage.Instance.
            HighScoreStorage highScoreStorage = new HighScoreStorage(game);

            Network nw = Network.Attach(game);
            nw.ShareSomeHighscores();
            nw.SessionDisconnected += new EventHandler(nw_SessionDisconnected);
            nw.SessionEstablished += new SessionEstablishedHandler(nw_SessionEstablished);
            nw.TryingConnection+= new EventHandler(nw_TryingConnection);
            nw.GamerJoined += new GamerEventHandler(nw_GamerJoined);
            nw.GamerLeft += new GamerEventHandler(nw_GamerLeft);
        }

        void nw_GamerLeft(object sender, GamerEventArgs e)
        {
        }

        void nw_GamerJoined(object sender, GamerEventArgs e)
        {
        }

        void nw_TryingConnection(object sender, EventArgs e)
        {
        }

        void nw_SessionEstablished(object sender, SessionEstablishedEventArgs e)
        {
        }

        void nw_SessionDisconnected(object sender, EventArgs e)
        {
            // Scores are shared again after each disconnect.
            Network.Instance.ShareSomeHighscores();
        }

        public void Update(bool gameIsActive)
        {
        }

        public string GetGameTypeFilterName(GameTypeFilter gametypeFilter, string invalidName)
        {
            // This is a direct array index, so a value outside 0 to 5 throws.
            return gametypes[(int)gametypeFilter];
        }

        public void AddHighscore(PlayerIndex idx, LocalGameMode gameType, int score, int stat)
        {
            // The LocalGameMode value is converted by number, relying on the matching enum order.
            AddHighscore(Gamer.SignedInGamers[idx], (GameTypeFilter)gameType, score, stat);
        }

        /// <summary>
        /// Adds the highscore for the given player and game type.
        /// </summary>
        public void AddHighscore(SignedInGamer g, GameTypeFilter gameType, int score, int stat)
        {
            AddHighscore(g == null ? "Guest" : g.Gamertag, gameType, score, stat, false);
        }

        void AddHighscore(string name, GameTypeFilter gameType, int score, int stat, bool network)
        {
            // The score is stamped with local time and marked non-network, using the same label
            // strings the queries filter on.
            Highscore highscore = new Highscore(System.DateTime.Now, name, 
                GetGameTypeFilterName(gameType, ""),
                score, stat, network, "");
            HighScoreStorage.Instance.AddHighscore(highscore);
        }
    }
}
