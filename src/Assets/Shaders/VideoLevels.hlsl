// Source of VideoLevels.ps, the ps_2_0 pixel shader of VideoLevelsEffect (src/Services/GpuVideo.cs):
// expands limited-range video levels, c0 = InputBlack, c1 = InputWhite, sampler s0 = Input.
// No D3D9 shader compiler runs on the build machine, so VideoLevels.ps holds the bytecode of the
// assembly below, written token by token (version 0xFFFF0200, no comment block, end 0x0000FFFF).

sampler2D Input : register(s0);
float InputBlack : register(c0);
float InputWhite : register(c1);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 color = tex2D(Input, uv);
    color.rgb = saturate((color.rgb - InputBlack) / (InputWhite - InputBlack));
    return color;
}

// ps_2_0
// dcl t0.xy                   0x0200001F 0x80000000 0xB0030000
// dcl_2d s0                   0x0200001F 0x90000000 0xA00F0800
// texld r0, t0, s0            0x03000042 0x800F0000 0xB0E40000 0xA0E40800
// add r1.w, -c0.x, c1.x       0x03000002 0x80080001 0xA1000000 0xA0000001
// rcp r1.w, r1.w              0x02000006 0x80080001 0x80FF0001
// add r2.xyz, r0, -c0.x       0x03000002 0x80070002 0x80E40000 0xA1000000
// mul_sat r0.xyz, r2, r1.w    0x03000005 0x80170000 0x80E40002 0x80FF0001
// mov oC0, r0                 0x02000001 0x800F0800 0x80E40000
// end                         0x0000FFFF
