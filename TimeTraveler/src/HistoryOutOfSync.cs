using System;

namespace TimeTraveler
{
    /// <summary>
    /// Thrown when the bar's cached points in time no longer match the volume's history; callers
    /// catch it and populate the bar again.
    /// </summary>
    public class HistoryOutOfSync : Exception
    {
    }
}
