/*
 * Serves a read-only book list as JSON over GET api/books. The list is built fresh on each call
 * with no store behind it. Any authorization or API key check comes from conventions and
 * middleware applied when the endpoints are mapped, not from attributes on this controller.
 */
using System;
using Jalralor.API.Models;
using Jalralor.Sso.Filters;
using Microsoft.AspNetCore.Mvc;

namespace Jalralor.API.Controllers
{
    [ApiController]
    [Produces("application/json")]
    [Route("api/books")]
    public class BooksController : ControllerBase
    {
        /// <summary>
        /// Retourne la liste des livres
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public IActionResult Get()
        {
            var books = new Book[]
            {
                new()
                {
                    // A new Guid is made on every call, so the same book has a different Id on
                    // each request.
                    Id = Guid.NewGuid(),
                    Title = "ASP.NET avec C# sous Visual Studio 2022",
                    Description = "Conception et développement d'applications web",
                    Author = "Alice MARTIN"
                },
                new()
                {
                    Id = Guid.NewGuid(),
                    Title = "Apprendre la Programmation Orientée Objet avec le langage C#",
                    Description = "(avec exercices pratiques et corrigés) (4e édition)",
                    Author = "Paul LEMOINE",
                },
                new()
                {
                    Id = Guid.NewGuid(),
                    Title = "C# 10",
                    Description = "Développez des applications Windows avec Visual Studio 2022",
                    Author = "Claire DUBOIS",
                }
            };

            return Ok(books);
        }
    }
}
