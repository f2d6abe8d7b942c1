/*
 * Request body that identifies a user by Guid to ask whether biometrics are enabled.
 */
using System;

namespace DralaRel.Models.Request
{
    public class CheckBiometricsEnabledRequest
    {
        public Guid UserId { get; set; }
    }
}
