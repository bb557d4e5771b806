/*
 * Describes a PTZ request as an ordered list of steps. PtzCommand names the PTZ unit by number and
 * holds a PtzActionList, and each PtzAction pairs an ActionType with one integer Value. The
 * constructor creates an empty list, so callers append actions to it.
 */
using System;
using System.Collections.Generic;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Commands
{
    public class PtzAction
    {
        public enum MenuCommand
        {
            MENU_ON,
            MENU_OFF,
            MENU_ENTER,
            MENU_UP,
            MENU_DOWN,
            MENU_LEFT,
            MENU_RIGHT
        }

        public enum ActionType
        {
            PanSpeed,
            TiltSpeed,
            ZoomSpeed,
            IrisSpeed,
            FocusSpeed,
            GoHome,
            Flip,
            GetPosition,
            Menu,
            GotoPreset,
            SetPreset,
            ClearPreset,
            SetAuxOn,
            SetAuxOff,
            RecPatternStart,
            RecPatternStop,
            RunPattern,
            ClearPattern,
            GotoAbsolutePosition,
            GotoRelativePosition
        }

        public ActionType Action { get; set; }

        public int Value { get; set; }

        /// <summary>
        /// Leaves Action at its first member, PanSpeed, and Value at 0.
        /// </summary>
        public PtzAction()
        {
        }

        /// <summary>
        /// Value is 0 for actions given without an argument.
        /// </summary>
        public PtzAction(ActionType action)
        {
            Action = action;
            Value = 0;
        }

        public PtzAction(ActionType action, int value)
        {
            Action = action;
            Value = value;
        }
    }

    public class PtzActionList : List<PtzAction>
    {
    }

    public class PtzCommand : Command
    {
        public int PtzNumber { get; set; }

        public PtzActionList ActionList { get; set; }

        public PtzCommand(HttpContext context)
            :
            base(context)
        {
            // Starts empty so callers can add actions without creating the list first.
            ActionList = new PtzActionList();
        }
    }
}
