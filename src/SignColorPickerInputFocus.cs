using UnityEngine;
using UnityEngine.EventSystems;

namespace SignColorPicker
{
    /// <summary>
    /// Tells the plugin which control a pointer pressed, so that the keyboard focus can follow: 0 a
    /// button or swatch, 1 the HEX field, 2 the sign's text field.
    /// </summary>
    public sealed class SignColorPickerInputFocus : MonoBehaviour, IPointerDownHandler
    {
        public int Mode;

        public void OnPointerDown(PointerEventData eventData)
        {
            SignColorPickerPlugin.HandleInputPointer(Mode);
        }
    }
}
