/*
 * Contract for one capture setup step. It gives validity with an error message, flags for moving
 * back or forward, and the step identifiers to go to next or previous.
 */
using System;

namespace ELBELIA.Gnss.Plugin
{
    public interface IHarvestAbLineCaptureSetupStep
    {
        event EventHandler ValidityChanged;

        bool CanMoveNext { get; }

        bool CanMovePrevious { get; }

        string ErrorMessage { get; }

        bool IsValid { get; }

        HarvestAbLineCaptureSetupStep Step { get; }

        HarvestAbLineCaptureSetupStep GetNextStep();
        HarvestAbLineCaptureSetupStep GetPreviousStep();
    }
}
