/*
 * ScriptableObject asset holding an icon, title, subtitle, a layout-loaded flag and an array of
 * serializable sections, each with heading, text, link text and URL.
 */
using System;
using UnityEngine;

// ReSharper disable once CheckNamespace

public class Readme : ScriptableObject
{
    public Texture2D icon;
    public string title;
    public string titlesub;
    public Section[] sections;
    public bool loadedLayout;
    
    public float iconMaxWidth = 128f;
    
    [Serializable]
    public class Section
    {
        public string heading, text, linkText, url;
    }
}
