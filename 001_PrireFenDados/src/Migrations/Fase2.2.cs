using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PrireFen.Dados.Migrations
{
    /// <inheritdoc />
    public partial class Fase2 : Migration
    {
    }
}
