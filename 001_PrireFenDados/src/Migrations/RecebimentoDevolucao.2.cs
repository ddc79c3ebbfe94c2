using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using PrireFen.Dados;


namespace PrireFen.Dados.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261121052310_RecebimentoDevolucao")]
    public partial class RecebimentoDevolucao : Migration
    {
        /// <summary>
        /// EF Core instantiates migrations by reflection; keep this constructor public and
        /// parameterless.
        /// </summary>
        public RecebimentoDevolucao() { }
    }
}
