/// <summary>Where the game is while a level is loaded: playing, in the pause menu, or fading out to the main menu.</summary>
public enum GameMenuState
{
    Playing,
    Paused,
    LoadingMenu,
}

/// <summary>The main menu's page: the start page, the settings, or fading out to the game.</summary>
public enum MainMenuState
{
    Startup,
    Settings,
    LoadingGame,
}

/// <summary>Which scene GlobalUI runs: none yet (it opens the main menu), the main menu, or a level.</summary>
public enum SceneState
{
    None,
    MainMenu,
    Playing,
}
