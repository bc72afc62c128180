/*
 * Tracks which keys are held down and relays application key events to subscribers, raising the
 * key-down event only on the first press of a key until a key-up notification for that key clears
 * it.
 */
using Maps.Plugins.Interfaces.Services;
using System.Collections.Generic;
using System.Windows.Input;

namespace Maps.Plugins.Services
{
    public class ApplicationHotKeysService : IApplicationHotKeysService
    {
        private readonly HashSet<Key> keysCurrentlyPressed = new HashSet<Key>();
        public event System.EventHandler<KeyEventArgs> AppKeyDownPressed;
        public event System.EventHandler<KeyEventArgs> AppKeyUpPressed;

        public void NotifyApplicationKeyDown(KeyEventArgs key)
        {
            // Repeated key-down notifications for a key already held are dropped, so subscribers
            // see one key-down per press.
            if (this.keysCurrentlyPressed.Contains(key.Key) == true)
            {
                return;
            }
            this.keysCurrentlyPressed.Add(key.Key);
            if (AppKeyDownPressed != null)
            {
                AppKeyDownPressed(this, key);
            }
        }

        public void NotifyApplicationKeyUp(KeyEventArgs key)
        {
            this.keysCurrentlyPressed.Remove(key.Key);
            if (AppKeyUpPressed != null)
            {
                AppKeyUpPressed(this, key);
            }
        }

        public bool IsKeyPressed(Key key)
        {
            return this.keysCurrentlyPressed.Contains(key);
        }
    }
}
