/*
 * Serializable holder for a list of watched-cinematic ID strings, starting empty.
 */
using System.Collections.Generic;

[System.Serializable]
public class CinematicWatchState
{
    public List<string> watchedCinematicIds = new List<string>();
}
