/*
 * Per-frame lookup: from an image's metadata, returns the software color pipeline settings, the
 * complete-bypass flag and the noise-removal settings.
 */
namespace EvoInterfaceControl.ContextControl
{
    internal interface ISoftwarePipelineConfigurationSource
    {
        ColorPipelineParametersExtended GetSoftwareColorPipelineParameters(IContextImageMetaData metaData);
        bool GetSoftwareCompleteBypass(IContextImageMetaData metaData);
        ContextFixedPatternNoiseRemovalParameters GetSoftwareFixedPatternNoiseRemovalParameters(IContextImageMetaData metaData);
    }
}
