/*
 * Maps each PLTaskType to its display name through a switch and throws for any value outside the
 * five declared members.
 */
using System;

namespace Stimuli.PL
{
    public static class PLTaskTypeExtensions
    {
        /// <summary>
        /// The name shown to participants and written into the PL log headers.
        /// </summary>
        public static string ToPresentationName(this PLTaskType taskType)
        {
            switch (taskType)
            {
                case PLTaskType.ABTask: return "AB Task";
                case PLTaskType.LandoltCTask: return "Landolt C Task";
                case PLTaskType.PeripheryTask: return "Periphery Task";
                case PLTaskType.TLTask: return "TL Task";
                case PLTaskType.YesNoTask: return "Yes/No Task";
                // Reached only by an integer cast to PLTaskType that names no member, for example
                // (PLTaskType)5; the message includes that value.
                default: throw new ArgumentException($"Unexpected PLTaskType: {taskType}", nameof(taskType));
            }
        }
    }
}
