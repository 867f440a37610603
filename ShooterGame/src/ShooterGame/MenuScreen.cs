/*
 * Menu logic shared by menu screens that are built from a WindowDef template. BuildFromTemplate
 * loads the named template and collects its Button windows depth-first into menuEntries, attaching
 * handlers by event name. Focus then goes to the first selectable entry. Each frame, HandleInput
 * moves selectedEntry along the entries' named Up/Left/Down/Right neighbours, or wraps to the next
 * visible and enabled entry. It then confirms, cancels or refocuses and plays the matching sound
 * cue. SetFocus keeps the Highlight child windows, the tooltip and OnSelectionChanged in step with
 * the selection, and derived screens hook in through the virtual methods.
 */
#region Using Statements
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
#endregion

namespace ShooterGame
{
    /// <summary>
    /// Base class for screens that contain a menu of options. The user can
    /// move up and down to select an entry, or cancel to back out of the screen.
    /// </summary>
    internal abstract class MenuScreen : GameScreen
    {
        #region Fields

        // Entries in the menu
        private List<WindowDef> menuEntries = new List<WindowDef>();
        /// <summary>
        /// Index into menuEntries of the focused entry.
        /// </summary>
        protected int selectedEntry = 0;
        /// <summary>
        /// Only this controller's actions are read in HandleInput.
        /// </summary>
        protected PlayerIndex controller;

        #endregion

        #region Properties
        protected IList<WindowDef> MenuEntries
        {
            get { return menuEntries; }
        }

        /// <summary>
        /// Setting this goes through SetFocus, so a locked or hidden target moves forward to the
        /// next selectable entry.
        /// </summary>
        protected int SelectedMenuEntryIndex
        {
            get
            {
                return selectedEntry;
            }
            set
            {
                SetFocus(value);
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the index is out of range.
        /// </summary>
        protected WindowDef SelectedMenuEntry
        {
            get
            {
                if (selectedEntry < 0 ||
                    selectedEntry >= menuEntries.Count)
                    return null;
                else
                    return menuEntries[selectedEntry];
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Constructor.
        /// </summary>
        public MenuScreen(PlayerIndex playerIdx)
        {
            this.controller = playerIdx;
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }

        /// <summary>
        /// Walks the template tree in pre-order: each Button is added before its own children, and
        /// every child is searched, Buttons included. A handler is attached only when the map
        /// contains the button's Event name. Entries are only appended here, never cleared.
        /// </summary>
        private void BuildMenuEntryList(WindowDef tmpl,
            Dictionary<string, EventHandler<EventArgs>> handlers)
        {
            if (tmpl == null) return;

            for (int j = 0; j < tmpl.Children.Count; j++)
            {
                WindowDef child = tmpl.Children[j];

                if (child.Type == "Button")
                {
                    if (handlers != null && handlers.ContainsKey(child.Event))
                    {
                        child.Selected += handlers[child.Event];
                    }
                    MenuEntries.Add(child);
                }

                BuildMenuEntryList(child, handlers);
            }
        }

        /// <summary>
        /// The single-argument overload runs first, and the entry list is then built from desktop.
        /// SetFocus(0) picks the first visible, enabled entry, with wrapping.
        /// </summary>
        protected virtual void BuildFromTemplate(string name,
            Dictionary<string, EventHandler<EventArgs>> handlers)
        {
            BuildFromTemplate(name);
            BuildMenuEntryList(desktop, handlers);
            SetFocus(0);
        }

        public void SetFocusColors(Color foreColor, Color matColor)
        {
            for (int j = 0; j < menuEntries.Count; j++)
            {
                WindowDef child = menuEntries[j];
                child.FocusMatcolor = matColor;
                child.FocusForecolor = foreColor;
            }
        }

        /// <summary>
        /// Event handler fired when the selection index on this
        /// MenuScreen object has changed.
        /// </summary>
        public virtual void OnSelectionChanged()
        {
            for (int j = 0; j < menuEntries.Count; j++)
            {
                menuEntries[j].OnHighlightEntry(false);
            }

            menuEntries[selectedEntry].OnHighlightEntry(true);
        }

        #endregion

        #region Handle Input
        /// <summary>
        /// Direction presses first try the entry's named neighbour. An unknown name returns
        /// previousEntry, so the selection stays where it is. Without a neighbour name, the
        /// selection cycles through visible, enabled entries with wrap-around. After moving, the
        /// order of checks is Ok, then Back or ExitGame, then a changed selection, then an error
        /// cue for a move that went nowhere.
        /// </summary>
        public override void HandleInput()
        {
            bool up = InputManager.IsActionTriggered(controller, InputManager.Action.CursorUp);
            bool left = InputManager.IsActionTriggered(controller, InputManager.Action.CursorLeft);
            bool down = InputManager.IsActionTriggered(controller, InputManager.Action.CursorDown);
            bool right = InputManager.IsActionTriggered(controller, InputManager.Action.CursorRight);

            int previousEntry = selectedEntry;
            bool okPressed = false;
            bool inputHandled = false;

            if (up || left)
            {
                if (up && menuEntries[previousEntry].Up != String.Empty)
                {
                    selectedEntry = FindMenuEntryIndex(menuEntries[previousEntry].Up, previousEntry);
                }
                else if (left && menuEntries[previousEntry].Left != String.Empty)
                {
                    selectedEntry = FindMenuEntryIndex(menuEntries[previousEntry].Left, previousEntry);
                }
                else
                {
                    // Backward scan with wrap. For example, with 4 entries and entry 0 selected, j
                    // = 1 gives (0 + 4 - 1) % 4 = 3. If nothing qualifies, the loop ends and
                    // selectedEntry is unchanged.
                    for (int j = 1; j <= menuEntries.Count; j++)
                    {
                        int tmp = (selectedEntry + menuEntries.Count - j) % menuEntries.Count;
                        if (menuEntries[tmp].Visible && menuEntries[tmp].Enabled)
                        {
                            selectedEntry = tmp;
                            break;
                        }
                    }
                }

                if (selectedEntry < 0) selectedEntry = (menuEntries.Count - 1);
            }

            if (down || right)
            {
                if (down && menuEntries[previousEntry].Down != String.Empty)
                {
                    selectedEntry = FindMenuEntryIndex(menuEntries[previousEntry].Down, previousEntry);
                }
                else if (right && menuEntries[previousEntry].Right != String.Empty)
                {
                    selectedEntry = FindMenuEntryIndex(menuEntries[previousEntry].Right, previousEntry);
                }
                else
                {
                    for (int j = 1; j <= menuEntries.Count; j++)
                    {
                        // Forward scan with wrap; entry 3 of 4 moves to (1 + 3) % 4 = 0.
                        int tmp = (j + selectedEntry) % menuEntries.Count;
                        if (menuEntries[tmp].Visible && menuEntries[tmp].Enabled)
                        {
                            selectedEntry = tmp;
                            break;
                        }
                    }
                }
            }

            if (inputHandled || InputManager.IsActionTriggered(controller, InputManager.Action.Ok))
            {
                // Derived screens can refuse a confirmation through OnValidateEntry; a refusal
                // only plays the error cue.
                if (OnValidateEntry(selectedEntry))
                {
                    AudioManager.PlayCue("Continue");
                    OnSelectEntry(selectedEntry);
                }
                else
                {
                    AudioManager.PlayCue("MenuError");
                }
            }
            else if (InputManager.IsActionTriggered(controller, InputManager.Action.Back)
                  || InputManager.IsActionTriggered(controller, InputManager.Action.ExitGame))
            {
                AudioManager.PlayCue("Cancel");
                OnCancel();
            }
            else if (selectedEntry != previousEntry)
            {
                // SetFocus refreshes the highlight and tooltip for the new index.
                SetFocus(selectedEntry);
                AudioManager.PlayCue("MenuMove");
            }
            else if (selectedEntry == previousEntry)
            {
                // A direction press that left the selection unchanged, for example when no other
                // entry is selectable, gets the error cue.
                if (up || left || down || right || okPressed)
                {
                    AudioManager.PlayCue("MenuError");
                }
            }
        }

        /// <summary>
        /// A negative index hides the ToolTip window and clears its text. Otherwise the tooltip
        /// shows the entry's Tooltip, wrapped to fit. Nothing happens when the template has no
        /// ToolTip window.
        /// </summary>
        public virtual void UpdateToolTip(int entryIndex)
        {
            WindowDef wnd = desktop.GetWindowByName("ToolTip");

            if (wnd != null)
            {
                if (entryIndex >= 0)
                {
                    wnd.Visible = true;
                    wnd.Text = WindowDef.WordWrapText(wnd, menuEntries[entryIndex].Tooltip);
                }
                else
                {
                    wnd.Visible = false;
                    wnd.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Shows or hides each entry's TrialMode child window, for entries that have one.
        /// </summary>
        public virtual void UpdateTrialModeState(bool enabled)
        {
            for (int j = 0; j < menuEntries.Count; j++)
            {
                WindowDef tmp = menuEntries[j].GetWindowByName("TrialMode");
                if (tmp != null) tmp.Visible = enabled;
            }
        }

        #endregion

        #region Virtual Functions

        /// <summary>
        /// Returns the index of the first entry whose Name matches, or defaultValue when none does.
        /// </summary>
        public int FindMenuEntryIndex(string menuName, int defaultValue)
        {
            for (int j = 0; j < menuEntries.Count; j++)
            {
                if (menuEntries[j].Name == menuName)
                {
                    return j;
                }
            }

            return defaultValue;
        }

        public virtual void EnableMenuEntry(string menuName, bool enabled)
        {
            // The -1 default means an unknown name changes nothing.
            int idx = FindMenuEntryIndex(menuName, -1);
            if (idx >= 0) EnableMenuEntry(idx, enabled);
        }

        /// <summary>
        /// The entry's Locked child, if present, is shown exactly when the entry is disabled.
        /// </summary>
        public virtual void EnableMenuEntry(int entryIndex, bool enabled)
        {
            menuEntries[entryIndex].Enabled = enabled;

            //update 'lock' status
            WindowDef tmp = menuEntries[entryIndex].GetWindowByName("Locked");
            if (tmp != null) tmp.Visible = !enabled;
        }

        /// <summary>
        /// Starts at entryIndex itself and scans forward with wrap for a visible, enabled entry.
        /// For example, with 4 entries, asking for 2 while entry 2 is disabled and entry 3 is
        /// enabled focuses 3. If no entry qualifies, entryIndex is kept as given. Every Highlight
        /// child is then hidden, and only the chosen entry's highlight is shown again.
        /// </summary>
        protected virtual void SetFocus(int entryIndex)
        {
            for (int j = 0; j < menuEntries.Count && entryIndex >= 0; j++)
            {
                int tmp = (j + entryIndex) % menuEntries.Count;

                if (menuEntries[tmp].Visible && menuEntries[tmp].Enabled)
                {
                    entryIndex = tmp;
                    break;
                }
            }

            for (int j = 0; j < menuEntries.Count; j++)
            {
                WindowDef tmpseek = menuEntries[j].GetWindowByName("Highlight");
                if (tmpseek != null && tmpseek.Visible) tmpseek.Visible = false;
            }

            if (entryIndex >= 0)
            {
                selectedEntry = entryIndex;
                OnSelectionChanged();
                WindowDef tmp = menuEntries[entryIndex].GetWindowByName("Highlight");
                if (tmp != null) tmp.Visible = true;
            }

            UpdateToolTip(entryIndex);
        }

        //allow derived code to specify extra conditions for confirming a menu entry
        protected virtual bool OnValidateEntry(int entryIndex)
        {
            return true;
        }

        /// <summary>
        /// HandleInput passes selectedEntry, so the entry fired is always the current selection.
        /// Firing it raises the Selected handlers attached in BuildMenuEntryList.
        /// </summary>
        protected virtual void OnSelectEntry(int entryIndex)
        {
            menuEntries[selectedEntry].OnSelectEntry();
        }

        protected virtual void OnCancel()
        {
            ExitScreen();
        }

        /// <summary>
        /// Event-handler form of OnCancel, which lets a template event call it directly.
        /// </summary>
        protected void OnCancel(object sender, EventArgs e)
        {
            OnCancel();
        }
        #endregion

        #region Update and Draw

        /// <summary>
        /// Updates the menu.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus,
                                                       bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        /// <summary>
        /// Draws the menu.
        /// </summary>
        public override void Draw()
        {
            // Draws with the screen manager's UIEffect when the desktop has video content, and
            // with CustomEffect otherwise. The selected entry is passed for highlighting only
            // while this screen is active.
            if (desktop != null)
            {
                Effect effect = (desktop.HasVideoContent())
                              ? this.ScreenManager.UIEffect
                              : CustomEffect;

                DrawGameScreen(effect, (IsActive) ? SelectedMenuEntry : null);
            }
        }
        #endregion
    }
}
