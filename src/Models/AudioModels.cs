/*
 * Lists audio editor tool modes and the curve shapes available for fades.
 */
namespace SoundFactory.Models;

public enum EditorTool { Select, Cut, FadeIn, FadeOut, Delete, Move }
public enum FadeCurve { Linear, Exponential, Logarithmic, SCurve }
