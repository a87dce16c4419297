/*
 * Builds a world-space canvas of TextMeshPro labels and outlined button panels, each placed by
 * normalized anchors inside the root rectangle, then hit-tests a camera ray against it. Button
 * records each panel in a list that Hover walks. Hover highlights at most one control per call and
 * greys labels while input is disabled. Text takes the font of the first TMP_Text found under the
 * parent and falls back to the TMP default.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BazaarCasino {
    /// <summary>Precisely placed TMP text/buttons inside one authored rectangle.</summary>
    internal sealed class MachineCanvas {
        internal readonly RectTransform Root;
        readonly TMP_FontAsset font;
        readonly List<Control> controls = new List<Control>();
        internal MachineCanvas(Transform parent, string name, Vector3 position,
            Vector2 size, float scale) {
            Root = Rect(parent, name); Root.localPosition = position; Root.localScale = Vector3.one * scale;
            Root.sizeDelta = size; Root.gameObject.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            font = parent.GetComponentInChildren<TMP_Text>(true)?.font ?? TMP_Settings.defaultFontAsset;
        }
        internal static RectTransform Rect(Transform parent, string name) {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, worldPositionStays: false); rect.pivot=new Vector2(.5f,.5f);
            rect.anchorMin=rect.anchorMax=new Vector2(.5f,.5f); return rect;
        }
        /// <summary>
        /// The anchors are fractions of the parent rect, and zero offsets make the child fill
        /// exactly that box; for example, (0, 0, 0.5, 1) is the left half.
        /// </summary>
        internal static void Place(RectTransform rect, float x0, float y0, float x1, float y1) {
            rect.anchorMin=new Vector2(x0,y0); rect.anchorMax=new Vector2(x1,y1);
            rect.offsetMin=rect.offsetMax=Vector2.zero;
        }
        internal TextMeshProUGUI Text(Transform parent, string value, float size, Color color,
            TextAlignmentOptions alignment = TextAlignmentOptions.Center) {
            var text = Rect(parent, "Cabinet text").gameObject.AddComponent<TextMeshProUGUI>();
            CasinoText.Bind(text);
            text.font=font; text.text=value; text.fontSize=size; text.color=color; text.alignment=alignment;
            text.raycastTarget=false; text.enableWordWrapping=false;
            // Word wrapping is off, so text too wide for its box is cut short with an ellipsis.
            text.overflowMode=TextOverflowModes.Ellipsis; return text;
        }
        internal TextMeshProUGUI Text(string value, float size, Color color, float x0, float y0, float x1, float y1) {
            var text=Text(Root,value,size,color); Place(text.rectTransform,x0,y0,x1,y1); return text;
        }
        internal TextMeshProUGUI Button(int id, string caption, float size, float x0, float y0, float x1, float y1) {
            var rect=Rect(Root,"Cabinet control "+id); Place(rect,x0,y0,x1,y1);
            var image=rect.gameObject.AddComponent<Image>();
            // Neither the image nor the label is a raycast target, so hits come only from the
            // plane test in Hover.
            image.color=new Color(.07f,.1f,.13f,.98f); image.raycastTarget=false;
            var outline=rect.gameObject.AddComponent<Outline>();
            outline.effectColor=Color.white;
            outline.effectDistance=new Vector2(1,-1);
            // The outline starts off, and Hover turns it on only while this control is hovered.
            outline.enabled=false;
            var label=Text(rect,caption,size,Color.white); Place(label.rectTransform,.025f,.025f,.975f,.975f);
            controls.Add(new Control { id=id, rect=rect, image=image, label=label, outline=outline }); return label;
        }
        /// <summary>Returns a responsive cabinet-aperture control at the camera ray.</summary>
        internal int Hover(Ray ray, bool enabled, bool allowExit=false) {
            int hovered=-1;
            // With input disabled, allowExit still lets control id 4 be hit while every other id
            // is skipped.
            if (enabled || allowExit) {
                var plane=new Plane(Root.forward,Root.position);
                // Only hits in front of the camera and closer than 20 units count.
                if (plane.Raycast(ray,out float distance) && distance>0 && distance<20) {
                    Vector3 point=ray.GetPoint(distance);
                    var root=Root.rect;
                    // The point must fall inside the root rect before any control is tested; the
                    // first control in list order whose rect contains it wins.
                    if (root.Contains(Root.InverseTransformPoint(point)))
                        foreach (var control in controls)
                            if ((enabled || allowExit && control.id==4) && control.rect.rect.Contains(
                                control.rect.InverseTransformPoint(point))) { hovered=control.id; break; }
                }
            }
            // Every control's look is reset on each call, so a control hovered earlier loses its
            // highlight even when nothing is hit now.
            foreach (var control in controls) {
                bool on=control.id==hovered;
                control.outline.enabled=on;
                control.image.color=on ? new Color(.18f,.24f,.28f,.98f) : new Color(.07f,.1f,.13f,.98f);
                // Id 4 keeps white text while disabled, matching its exemption above.
                control.label.color=enabled || control.id==4 ? Color.white
                    : new Color(.48f,.52f,.55f);
            }
            return hovered;
        }
        sealed class Control { internal int id; internal RectTransform rect; internal Image image; internal TextMeshProUGUI label; internal Outline outline; }
    }
}
