/*
 * Checks that logging an error and an exception leaves the game's console window hidden.
 */
using System;
using Xunit;

public class NoConsoleOnErrorTests
{
    [Fact]
    public void LoggedErrorsNoLongerOpenTheConsole()
    {
        TestGame.Start();
        // Starts hidden, so only the two log calls could make it show.
        GUIWindowConsole.Instance.isShowing = false;
        Log.Error("an error");
        Log.Exception(new InvalidOperationException("an exception"));
        Assert.False(GUIWindowConsole.Instance.isShowing);
    }
}
