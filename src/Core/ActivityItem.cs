namespace AllaVio.Core;

/// <summary>
/// One activity row: an application, its window title and the seconds spent in it.
/// </summary>
/// <param name="App">The application's name.</param>
/// <param name="Title">The window's title.</param>
/// <param name="Seconds">The seconds spent in that window.</param>
public record ActivityItem(string App,string Title,int Seconds);
