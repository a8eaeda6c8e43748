// Placeholder for the project's SkyBlend shader (two sky pictures blended, tinted and turned): it declares
// the name Skies.cs finds and the properties it sets; nothing is drawn.
Shader "DragonWars/SkyBlend" {
	Properties {
		_TexA ("Sky A", 2D) = "white" {}
		_TexB ("Sky B", 2D) = "white" {}
		_TintA ("Tint A", Color) = (1,1,1,1)
		_TintB ("Tint B", Color) = (1,1,1,1)
		_Blend ("Blend", Range(0,1)) = 0
		_Rotation ("Rotation", Range(0,360)) = 0
		_Flash ("Flash", Float) = 0
	}
	SubShader {
		Tags { "Queue"="Background" "RenderType"="Background" }
		Pass { ColorMask 0 ZWrite Off }
	}
}
