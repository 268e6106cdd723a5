// Replacement for the SIPSorceryMedia.Abstractions package (not served here): only the
// enumerations that the agent uses, under the names that package gives them.
namespace SIPSorceryMedia.Abstractions;

/// <summary>The video codecs the agent can send.</summary>
public enum VideoCodecsEnum
{
    VP8,
    H264,
}

/// <summary>The layout of the raw frames handed to an encoder.</summary>
public enum VideoPixelFormatsEnum
{
    /// <summary>32 bits a pixel, blue first, as the screen is captured.</summary>
    Bgra,
}
