namespace TorbeNor.Controls;

/// <summary>How many columns the start screen is laid out in for the window's width (จำนวนคอลัมน์ของหน้าเริ่มต้น).</summary>
public enum StartColumns { One, Two, Three }
