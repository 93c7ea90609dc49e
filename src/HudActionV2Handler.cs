/*
 * Callback signature for a HUD action, keyed by game window, process id and action id.
 */
using System;

namespace IxdeVio
{
    public delegate void HudActionV2Handler(IntPtr gameHwnd, uint pid, int actionId, string actName, string chaName);
}
