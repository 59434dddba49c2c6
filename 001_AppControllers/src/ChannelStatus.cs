/*
 * Lists channel status outcomes, numbered upward from Ok at one.
 */
using Core.Services;
using Microsoft.AspNetCore.Mvc;


namespace App.Controllers {

    internal enum ChannelStatus {
        Ok = 1,
        NoAccess,
        Disabled,
        Unknown,
        NotFound
    }
}
