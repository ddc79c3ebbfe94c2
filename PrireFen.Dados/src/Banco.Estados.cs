/*
 * Declares two enums used by the database code: EstadoBanco, with three states, and
 * MotivoAtualizacaoBanco, with eleven reasons tied to a database update, such as a failed backup
 * or migration.
 */
using Microsoft.EntityFrameworkCore;
using EFCore.NamingConventions.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using PrireFen.Dados.Migrations;

namespace PrireFen.Dados;
public enum EstadoBanco { Normal, EmManutencao, ProgramaAntigo }
public enum MotivoAtualizacaoBanco
{
    Ocupado, SemConfirmacao, Cancelada, EmUso, BackupFalhou, MigracaoFalhou, Interrompida,
    BancoMaisNovo, ProgramaAntigo, ComandoFaltando, BancoInacessivel
}
