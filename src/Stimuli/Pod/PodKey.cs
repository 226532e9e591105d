namespace Stimuli.Pod
{
    /// <summary>
    /// The Pod's state keys, in the order of their two-letter codes in PodManager.TranslateKey.
    /// MAX stays last: loops run up to it and TranslateKey returns it for an unknown code.
    /// </summary>
    public enum PodKey
    {
        FirmwareVersion,
        RightMute,
        LeftMute,
        RightPulsing,
        LeftPulsing,
        RightSource,
        LeftSource,
        RightAttenuation,
        LeftAttenuation,
        RightFilterType,
        LeftFilterType,
        RightPreampGain,
        LeftPreampGain,
        RightFilterFreq,
        LeftFilterFreq,
        SineFreq,
        MicSelect,
        MemoryStoreIndex,
        MemoryStoreValue,
        MemoryAutoIndex,
        SetSync,
        PulsePresentTime,
        PulseMuteTime,
        LowerAttenuationLimit,
        UpperAttenuationLimit,
        SineFreqCal,
        RightFreqCal,
        LeftFreqCal,
        RightVUMeter,
        LeftVUMeter,
        DialCount,
        KeysRead,
        DialReset,
        MAX
    }
}
