/*
 * Declares six page view models that share one placeholder view instead of a real screen. Each one
 * meets IPaginaCatalogo through the static members Pronta, fixed at false, and View, which points
 * at PaginaEmConstrucaoView. Only Titulo and Descricao differ between them, and CarregarAsync
 * loads nothing, so these pages hold no state of their own.
 */
using System;
using System.Threading.Tasks;
using PrireFen.Dados;
using PrireFen.Desktop.Views;
// Páginas que AINDA não estão prontas: mostram o aviso de "em construção"
// em vez de fingir que funcionam com dado de mentira.

namespace PrireFen.Desktop.ViewModels
{
    public class CondicionaisViewModel : PaginaViewModel, IPaginaCatalogo
    {
        /// <summary>
        /// Static rather than instance members, so the value can be read from the type without
        /// creating the page.
        /// </summary>
        public static bool Pronta => false;
        /// <summary>
        /// Returns a type, not an instance, and all six classes return this same view.
        /// </summary>
        public static Type View => typeof(PaginaEmConstrucaoView);
        public override string Titulo => "Condicionais";
        public override string Descricao => "Mercadoria que saiu para o cliente escolher";
        /// <summary>
        /// Returns an already completed task, so awaiting the load finishes at once with nothing
        /// fetched.
        /// </summary>
        public override Task CarregarAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// Same pattern as the class above, with only the title and description texts changed.
    /// </summary>
    public class ComprasViewModel : PaginaViewModel, IPaginaCatalogo
    {
        public static bool Pronta => false;
        public static Type View => typeof(PaginaEmConstrucaoView);
        public override string Titulo => "Pedidos de compra";
        public override string Descricao => "Pedidos a fornecedores";
        public override Task CarregarAsync() => Task.CompletedTask;
    }

    public class ComprasSugestaoViewModel : PaginaViewModel, IPaginaCatalogo
    {
        public static bool Pronta => false;
        public static Type View => typeof(PaginaEmConstrucaoView);
        public override string Titulo => "Sugestão de compra";
        public override string Descricao => "O que comprar e quanto";
        public override Task CarregarAsync() => Task.CompletedTask;
    }

    public class ComprasNotasViewModel : PaginaViewModel, IPaginaCatalogo
    {
        public static bool Pronta => false;
        public static Type View => typeof(PaginaEmConstrucaoView);
        public override string Titulo => "Notas de entrada";
        public override string Descricao => "Entrada por XML de arquivo ou digitada";
        public override Task CarregarAsync() => Task.CompletedTask;
    }

    public class ComprasConferenciaViewModel : PaginaViewModel, IPaginaCatalogo
    {
        public static bool Pronta => false;
        public static Type View => typeof(PaginaEmConstrucaoView);
        public override string Titulo => "Conferência de recebimento";
        public override string Descricao => "Contagem do que chegou";
        public override Task CarregarAsync() => Task.CompletedTask;
    }

    public class ComissoesViewModel : PaginaViewModel, IPaginaCatalogo
    {
        public static bool Pronta => false;
        public static Type View => typeof(PaginaEmConstrucaoView);
        public override string Titulo => "Comissões";
        public override string Descricao => "Comissões por pessoa e fechamento";
        /// <summary>
        /// Likewise loads nothing, matching the other five pages.
        /// </summary>
        public override Task CarregarAsync() => Task.CompletedTask;
    }

}
