/*
 * Holds a line's drawing options as public fields that other code reads and sets; it has no
 * methods or logic of its own.
 */
using System;
using ImmersiveMusic.Core;
using TMPro;
using UnityEngine;

namespace ImmersiveMusic.UnityLayer;

// Everything that changes how a line is drawn.
public class LyricStyle
{
	/// <summary>
	/// Fields given no initializer here, including the Gradient and HaloGradient arrays, start at
	/// their type's default until assigned.
	/// </summary>
	public LyricEffect Effect;
	public LyricIntro Intro;
	public LyricOutro Outro;
	public SungFill Fill;
	public Color[] Gradient;
	public float Outline;
	public float Spacing;
	public bool Bold, Italic;
	public LyricSkin Skin;
	public float Feather, ShadowSize;
	public bool Shine, Flicker, Underline;
	public float Halo;
	public float HaloTravel;
	public Color[] HaloGradient;
	public int Version;
	public float Scrim, Dof, Spring, Weight;
	// How visible a line is before it is sung.
	public float UnplayedAlpha = 0.42f;

	/// <summary>
	/// Colours use the 0 to 1 channel scale; the three-argument constructor leaves alpha at 1, so
	/// GlowColor, at 0.55, is the only default built partly transparent.
	/// </summary>
	public Color Color = new(1f, 0.96f, 0.9f);
	public Color Highlight = new(1f, 1f, 1f);
	public Color TranslationColor = new(0.86f, 0.84f, 0.78f);
	public Color GlowColor = new(1f, 0.78f, 0.45f, 0.55f);
	public Color DepthColor = new(0.36f, 0.22f, 0.1f);
	public Color OutlineColor = new(0.05f, 0.04f, 0.035f);

	public bool Glow = true, Wiggle = true, Translation = true, Smoke = true;
	public float WiggleAmount = 1f;
	public int WiggleFps = 8;
	public float TranslationScale = 0.66f;
	public float GhostAlpha = 0.32f;
	public int DepthLayers = 5;
	public float Shadow = 0.7f;
	public float Hop = 1f;
	public bool Float = true;
	public float FloatAmount = 0.1f;
	public LongNote LongNote = LongNote.Swell;
	public float HaloSize = 0.22f;
	public float LongAmount = 1.0f;
	public float TranslationAlpha = 0.92f;
}
