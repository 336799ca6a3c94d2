/*
 * Abstract controller base; its constructor takes a service provider and keeps nothing.
 */
using System;
using Microsoft.AspNetCore.Mvc;

namespace GALLANIX.WebServer.Controllers
{
    public abstract class CVControllerBase : ControllerBase
    {
        protected CVControllerBase(IServiceProvider provider)
        {
        }
    }
}
