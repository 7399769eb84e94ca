/*
 * Shows a shuffled series of sprites, fading the front image out to reveal the next sprite on the
 * back image. OnEnable resets the position and builds a new random order. Each Update compares
 * Time.time with two deadlines: before the show deadline nothing changes, between the deadlines
 * FadeOutSprite lowers the front alpha, and after the fade deadline NextSprite loads the next pair
 * and sets new deadlines.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ET
{
	public class UICarouselImage:MonoBehaviour
	{
		[SerializeField] private CanvasGroup _forwardCanvasGroup;
		[SerializeField] private Image _forwardImage;
		[SerializeField] private Image _backImage;
		[SerializeField] private Sprite[] _sourceSprites;
		/// <summary>
		/// Seconds a sprite stays fully opaque before fading; with _lerpDuration as the fade
		/// length, one sprite lasts 5 + 2 = 7 seconds with the defaults.
		/// </summary>
		[SerializeField] private float _showDuration = 5;
		[SerializeField] private float _lerpDuration = 2;


		private bool _isMultiSprite;
		private int[] _spriteRandomIndexs;
		private int _nowIndex;
		/// <summary>
		/// Deadlines in Time.time seconds, set only by NextSprite; both start at zero, so the first
		/// Update after Time.time passes zero loads the first sprite pair.
		/// </summary>
		private float _showTimeAfter;
		private float _lerpTimeAfter;


		private void OnEnable()
		{
			InitRound();
		}

		private void Update()
		{
			UpdateRound();
		}

		private void InitRound()
		{
			this._isMultiSprite = this._sourceSprites.Length > 1;
			this._nowIndex = 0;
			RandomSortSpriteIndex();
		}

		private void UpdateRound()
		{
			// The later deadline is checked first, because once the fade window has ended the pair
			// must advance rather than keep fading.
			if (Time.time > this._lerpTimeAfter)
			{
				NextSprite();
			}
			else if (Time.time > this._showTimeAfter)
			{
				FadeOutSprite();
			}
		}

		private void RandomSortSpriteIndex()
		{
			this._spriteRandomIndexs = new int[this._sourceSprites.Length];
			for (int i = 0; i < this._spriteRandomIndexs.Length; i++)
			{
				this._spriteRandomIndexs[i] = i;
			}

			// Swaps each slot with a random slot anywhere in the array; the int overload of Range
			// excludes its maximum, so rIndex stays within 0..Length-1 and the result is still a
			// permutation.
			for (int i = 0; i < this._spriteRandomIndexs.Length; i++)
			{
				int rIndex = UnityEngine.Random.Range(0, this._spriteRandomIndexs.Length);
				var tempIndex = this._spriteRandomIndexs[i];
				this._spriteRandomIndexs[i] = this._spriteRandomIndexs[rIndex];
				this._spriteRandomIndexs[rIndex] = tempIndex;
			}
		}

		private void NextSprite()
		{
			this._forwardCanvasGroup.alpha = 1;
			this._forwardImage.sprite = this._sourceSprites[_spriteRandomIndexs[this._nowIndex]];

			// The index wraps to the start; with order [2,0,1] and _nowIndex 0, the front shows
			// sprite 2, the index moves to 1 and the back shows sprite 0, which is revealed as the
			// front fades.
			this._nowIndex = this._nowIndex + 1 >= this._spriteRandomIndexs.Length ? 0 : this._nowIndex + 1;
			this._backImage.sprite = this._sourceSprites[_spriteRandomIndexs[this._nowIndex]];
			this._showTimeAfter = Time.time + this._showDuration;
			this._lerpTimeAfter = this._showTimeAfter + this._lerpDuration;
		}

		private void FadeOutSprite()
		{
			// Alpha falls linearly from 1 to 0 over the fade window; with _lerpDuration 2, one
			// second into the fade gives (2 - 1) / 2 = 0.5.
			float fade = Mathf.Clamp01((this._lerpTimeAfter - UnityEngine.Time.time) / this._lerpDuration);
			this._forwardCanvasGroup.alpha = fade;
		}
	}
}
