/*
 * Names the two rendering backends, Direct3D 9 and Vulkan.
 */
namespace LordeLio;

public enum RendererMode
{
    Direct3D9,
    Vulkan
}
