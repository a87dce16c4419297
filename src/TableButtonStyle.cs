/*
 * Restyles Unity UI buttons with a shared rounded sprite and animated colours. Apply builds the
 * sprite on first use, puts it on the button's image, and attaches a TableButtonStyle and a
 * disabled Outline. Pointer and selection events then set flags that Update reads each frame to
 * ease the colour, toggle the outline, scale the button and recolour the label. Release destroys
 * the shared sprite and its texture, and the next Apply builds them again.
 */
namespace BazaarCasino;

using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

sealed class TableButtonStyle : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
{
 private static Sprite shape;
 private Button button;
 private TextMeshProUGUI label;
 private Outline border;
 private Image image;
 private bool hover, selected, pressed, primary;
 internal static void Apply(Button button, Image image, TextMeshProUGUI label, bool primary)
 {
  if (!shape)
  {
   const int size = 48; Texture2D texture = new(size, size, TextureFormat.RGBA32, false);
   var pixels = new Color[size * size];
   for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
   {
    // Measures each pixel's distance outside a rectangle inset by 12, giving corners of radius 12
    // with a one-pixel soft edge. The centre gets alpha 1, the mid-edge pixel (0,24) gets 0.5, and
    // the corner (0,0) at distance 16.97 gets 0.
    float dx = Mathf.Max(0, Mathf.Abs(x - 23.5f) - 23.5f + 12), dy = Mathf.Max(0, Mathf.Abs(y - 23.5f) - 23.5f + 12), alpha = Mathf.Clamp01(12 - Mathf.Sqrt(dx * dx + dy * dy) + .5f);
    pixels[y * size + x] = new Color(1, 1, 1, alpha);
   }
   texture.SetPixels(pixels); texture.Apply();
   // Sliced with 14-pixel borders so the corners keep their shape at any button size.
   shape = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.FullRect, new Vector4(14, 14, 14, 14));
  }
  // Turning off the Button's own transition and snapping the renderer tint to white leaves
  // image.color as the only colour source.
  image.sprite = shape; image.type = Image.Type.Sliced; button.transition = Selectable.Transition.None; image.CrossFadeColor(Color.white, 0, true, true);
  image.color = button.interactable ? BaseColor(primary) : new Color(.055f, .08f, .1f, .48f);
  var style = button.gameObject.AddComponent<TableButtonStyle>(); style.button = button; style.label = label; style.primary = primary; style.image = image;
  // The outline stays off until the button is hovered or selected.
  style.border = button.gameObject.AddComponent<Outline>(); style.border!.effectColor = Color.white; style.border.effectDistance = new(1.3f, -1.3f); style.border.enabled = false;
 }
 private static Color BaseColor(bool primary) => primary ? new Color(.72f, .56f, .22f, .98f) : new Color(.065f, .105f, .14f, .94f);
 /// <summary>
 /// Works only after Apply has set the image.
 /// </summary>
 internal void SetPrimary(bool value) { primary = value; image!.color = BaseColor(primary); }
 public void OnPointerEnter(PointerEventData e) => hover = true;
 /// <summary>
 /// Leaving the button also cancels a press.
 /// </summary>
 public void OnPointerExit(PointerEventData e) => hover = pressed = false;
 public void OnPointerDown(PointerEventData e) => pressed = true;
 public void OnPointerUp(PointerEventData e) => pressed = false;
 public void OnSelect(BaseEventData e) => selected = true;
 public void OnDeselect(BaseEventData e) => selected = pressed = false;
 private void Update()
 {
  // A destroyed button fails Unity's null check and is styled as disabled.
  bool enabled = button && button!.interactable;
  Color target = !enabled ? new Color(.055f, .08f, .1f, .48f) : pressed ? new Color(.11f, .19f, .23f, 1) : hover || selected ? (primary ? new Color(.95f, .78f, .36f, 1) : new Color(.19f, .31f, .38f, 1)) : BaseColor(primary);
  // Frame-rate independent smoothing on unscaled time, so it still animates when timeScale is 0.
  // At 60 fps each frame closes about 28% of the gap.
  image!.color = Color.Lerp(image.color, target, 1 - Mathf.Exp(-Time.unscaledDeltaTime * 20));
  border!.enabled = enabled && (hover || selected);
  // Scale moves at 0.9 per second toward 0.98 when pressed or 1.025 when hovered, so going from 1
  // to 1.025 takes about 0.03 s.
  transform.localScale = Vector3.MoveTowards(transform.localScale, Vector3.one * (enabled && pressed ? .98f : enabled && hover ? 1.025f : 1), Time.unscaledDeltaTime * .9f);
  // The label is dark on the resting gold primary face and white everywhere else except the
  // disabled grey.
  label!.color = !enabled ? new Color(.48f, .56f, .61f) : primary && !hover && !selected ? new Color(.06f, .08f, .1f) : Color.white;
 }
 internal static void Release() { if (shape) { var texture = shape!.texture; Destroy(shape); Destroy(texture); shape = null; } }
}
