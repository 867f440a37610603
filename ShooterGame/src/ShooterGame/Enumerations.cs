/*
 * Shared enums for team, game mode, local game state and screen transition phase.
 */
namespace ShooterGame
{
    public enum EntityTeam
    {
        TEAM_PLAYER,
        TEAM_ENEMY,
    }

    public enum LocalGameMode
    {
        CONQUEST,
        ARCADE,
        REALISM,
        CHAOS,
        BOSSRUSH,
    }
    
    public enum LocalGameState
    {
        /// <summary>
        /// INVALID comes first, so a default-initialised value means no state yet.
        /// </summary>
        INVALID,
        PRESSSTART,
        FRONTEND,
        INGAME
    }

    public enum ScreenState
    {
        TransitionOn,
        Active,
        TransitionOff,
        Hidden,
    }
}
