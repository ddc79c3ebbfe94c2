/*
 * Gives this partial EF Core migration class a public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using PrireFen.Dados;


namespace PrireFen.Dados.Migrations
{
    public partial class RecebimentoDevolucao : Migration
    {
        /// <summary>
        /// Does nothing beyond the base Migration constructor, so instances need no arguments.
        /// </summary>
        public RecebimentoDevolucao() { }
    }
}
