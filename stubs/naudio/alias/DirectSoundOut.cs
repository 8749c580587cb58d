// Build glue for the audio stand-in: NAudio.Core, the real package, holds a DirectSoundOut over
// dsound.dll; these aliases make hc_SoundPlayer use the stand-in's DirectSoundOut instead.
extern alias standin;
global using DirectSoundOut = standin::NAudio.Wave.DirectSoundOut;
