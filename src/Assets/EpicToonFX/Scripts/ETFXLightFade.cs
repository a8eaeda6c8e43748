/*
 * Fades this object's Light linearly to zero over life seconds, then leaves, disables or removes
 * it per onLifeEnd.
 */
using UnityEngine;

namespace EpicToonFX {
public class ETFXLightFade : MonoBehaviour {

	Light li;
	float initIntensity;

	public enum OnLifeEnd {

		DoNothing,
		Disable,
		Destroy,

	}

	[Header ("Seconds to dim the light")]
	public float life = 0.2f;

	public OnLifeEnd onLifeEnd = OnLifeEnd.Destroy;


	void Start () {
		li = GetComponent<Light>();

		if (li != null) {
			initIntensity = li.intensity;
		}
	}

	void Update () {

		if (li != null) {

			// Linear step: with initIntensity 2, life 0.2 and a 0.02s frame, each frame removes
			// 0.2, reaching zero after 10 frames.
			li.intensity -= initIntensity * (Time.deltaTime / life);

			if (li.intensity <= 0.0f) {
				
				switch (onLifeEnd) {

				case OnLifeEnd.DoNothing:
					break;

				case OnLifeEnd.Disable:
					li.enabled = false;
					break;

				case OnLifeEnd.Destroy:
					Destroy (li);
					break;

				}
			}
		}

	}
}

}
