// LordeLio colour grade: saturation, contrast and a light sharpen in one pass.
#include "ReShade.fxh"

uniform float Saturation <
    ui_type = "slider";
    ui_min = -1.0; ui_max = 1.0;
    ui_label = "Насыщенность";
    ui_tooltip = "0 оставляет цвета как есть, больше нуля делает их ярче.";
> = 0.18;

uniform float Contrast <
    ui_type = "slider";
    ui_min = -0.5; ui_max = 0.5;
    ui_label = "Контраст";
    ui_tooltip = "0 оставляет контраст как есть.";
> = 0.11;

uniform float Sharpness <
    ui_type = "slider";
    ui_min = 0.0; ui_max = 1.0;
    ui_label = "Резкость";
    ui_tooltip = "0 выключает повышение резкости.";
> = 0.35;

float3 TorvaroColorPS(float4 position : SV_Position, float2 texcoord : TEXCOORD) : SV_Target
{
    float3 color = tex2D(ReShade::BackBuffer, texcoord).rgb;

    // The sharpen adds the difference to the four direct neighbours, capped so edges do not ring.
    float3 neighbours = (tex2D(ReShade::BackBuffer, texcoord + float2(ReShade::PixelSize.x, 0.0)).rgb
        + tex2D(ReShade::BackBuffer, texcoord - float2(ReShade::PixelSize.x, 0.0)).rgb
        + tex2D(ReShade::BackBuffer, texcoord + float2(0.0, ReShade::PixelSize.y)).rgb
        + tex2D(ReShade::BackBuffer, texcoord - float2(0.0, ReShade::PixelSize.y)).rgb) * 0.25;
    color += clamp((color - neighbours) * Sharpness, -0.08, 0.08);

    float luma = dot(color, float3(0.2126, 0.7152, 0.0722));
    color = lerp(luma.xxx, color, 1.0 + Saturation);
    color = (color - 0.5) * (1.0 + Contrast) + 0.5;
    return saturate(color);
}

technique TorvaroColor
{
    pass
    {
        VertexShader = PostProcessVS;
        PixelShader = TorvaroColorPS;
    }
}
