/*
 * Serialized asset data for a readme: an icon, a title, three style sheets and sections, each
 * holding a heading, text and a link with its text.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class Readme : ScriptableObject
{
    public Texture2D icon;
    public string title;
    public StyleSheet commonStyle;
    public StyleSheet darkStyle;
    public StyleSheet lightStyle;

    public Section[] sections;

    public bool loadedLayout;

    [Serializable]
    public class Section
    {
        public string heading;
        public string text;
        public string linkText;
        public string url;
    }
}
