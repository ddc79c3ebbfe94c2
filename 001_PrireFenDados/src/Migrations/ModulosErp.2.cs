namespace PrireFen.Dados.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261121033446_ModulosErp")]
public partial class ModulosErp : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <inheritdoc />
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        //UP
    }
}
