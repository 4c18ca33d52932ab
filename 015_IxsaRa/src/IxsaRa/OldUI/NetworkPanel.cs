/*
 * Networks a panel's size, Image color and sprite path through three registered properties, while
 * anchors and pivot are set directly. Applying a menu style routes its background color through
 * the color property rather than straight onto the Image.
 */
using UnityEngine;
using UnityEngine.UI;

using TelneMex;

namespace IxsaRa.OldUI
{
	public class NetworkPanel : NetworkUIElement
	{
		RectTransform rectTransform;
		Image image;

		NetworkProperty<Vector2> dimensions;
		NetworkProperty<Color> color;
		NetworkProperty<string> imageAssetPath;


		protected override void Awake()
		{
			rectTransform = GetComponent<RectTransform>();
			image = GetComponent<Image>();

			dimensions = new NetworkProperty<Vector2>((Vector2 vec) => { ApplyDimensions(vec); }, new Vector2(rectTransform.rect.width, rectTransform.rect.height));
			color = new NetworkProperty<Color>((Color color) => { ApplyColor(color); }, image.color);
			// No starting path is given here, unlike the button's, so the sprite property starts
			// without a value.
			imageAssetPath = new NetworkProperty<string>((string path) => { ApplyImage(path); });

			AddProperty(nameof(dimensions), dimensions);
			AddProperty(nameof(color), color);
			AddProperty(nameof(imageAssetPath), imageAssetPath);

			base.Awake();
		}

		protected override void ApplyMenuStyle(MenuStyle style)
		{
			menuStyle = style;

			SetColor(menuStyle.backgroundColor);
		}

		public void SetDimensions(Vector2 vec)
		{
			dimensions.Set(vec);
		}

		void ApplyDimensions(Vector2 vec)
		{
			// Because this writes sizeDelta, under stretched anchors vec changes the rect relative
			// to the anchor span instead of fixing its size.
			rectTransform.sizeDelta = vec;
		}

		public void SetAnchor(Vector2 min, Vector2 max, Vector2 pivot)
		{
			rectTransform.anchorMin = min;
			rectTransform.anchorMax = max;
			rectTransform.pivot = pivot;
		}

		public void SetColor(Color color)
		{
			this.color.Set(color);
		}

		void ApplyColor(Color color)
		{
			image.color = color;
		}

		public void SetImage(string path)
		{
			// Blank paths are ignored; a path with no Sprite behind it loads null and clears the
			// image.
			if (string.IsNullOrWhiteSpace(path))
				return;

			imageAssetPath.Set(path);
		}

		void ApplyImage(string path)
		{
			image.sprite = Resources.Load<Sprite>(path);
		}
	}
}
