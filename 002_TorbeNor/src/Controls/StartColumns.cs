namespace TorbeNor.Controls;

/// <summary>How many columns the start screen is laid out in for the window's width.</summary>
public enum StartColumns { One, Two, Three }
