/*
 * Serializable palette of button state and panel background colors.
 */
using System;
using UnityEngine;

[Serializable]
public class DefaultColors
{
    public Color buttonBGDefault;
    public Color buttonBGHover;
    public Color buttonBGActive;
    public Color buttonBorder;
    public Color panelBackground;
}
