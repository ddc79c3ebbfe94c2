// Comum aos apps Atendimento e Delivery: o pedido aberto na tela e o cardápio.
// A página define itemEscolhido(item, nome), chamada pelo botão Adicionar do cardápio.
var pedido = null;  // o pedido aberto na tela

// Mostra o pedido com as ações que ele permite.
function mostrarPedido(p) {
  pedido = p;
  $('pedido').hidden = false;
  $('rotulo').textContent = p.rotulo + ' · ' + p.statusTexto + ' · total ' + dinheiro(p.total)
    + (p.cliente ? ' · ' + p.cliente : '') + (p.entregador ? ' · entregador ' + p.entregador : '');
  var lista = limpar('itensPedido');
  p.itens.forEach(function (i) {
    var botoes = [];
    if (p.editavel && i.status !== 'Cancelado' && i.status !== 'Entregue')
      botoes.push(['Avançar', async function () { mostrarPedido(await api('POST', '/api/pedidos/itens/' + i.id + '/avancar')); }]);
    if (p.podeCancelar && i.status !== 'Cancelado')
      botoes.push(['Cancelar', async function () {
        await api('POST', '/api/pedidos/itens/' + i.id + '/cancelar', { motivo: texto('motivo') });
        await abrirPedido(p.id);
      }]);
    linha(lista, i.quantidade + ' × ' + i.descricao + ' · ' + dinheiro(i.total) + ' · ' + i.statusTexto
      + (i.observacao ? ' (' + i.observacao + ')' : ''), botoes);
  });
  $('avancar').hidden = !p.proximo;
  $('avancar').textContent = 'Passar para: ' + (p.proximoTexto || '');
  $('cancelamento').hidden = !p.podeCancelar;
}

async function abrirPedido(id) { mostrarPedido(await api('GET', '/api/pedidos/' + id)); }

// Lista de pedidos com o botão de abrir cada um.
function listarPedidos(id, pedidos) {
  var lista = limpar(id);
  pedidos.forEach(function (p) {
    linha(lista, p.rotulo + ' · ' + p.statusTexto + ' · ' + dinheiro(p.total) + (p.cliente ? ' · ' + p.cliente : ''),
      [['Abrir', function () { return abrirPedido(p.id); }]]);
  });
  if (pedidos.length === 0) linha(lista, 'Nenhum pedido.');
}

$('avancar').onclick = function () {
  tentar(async function () {
    var entregador = $('entregador') ? texto('entregador') : null;
    mostrarPedido(await api('POST', '/api/pedidos/' + pedido.id + '/avancar', { entregador: entregador }));
  });
};

$('cancelarPedido').onclick = function () {
  tentar(async function () {
    await api('POST', '/api/pedidos/' + pedido.id + '/cancelar', { motivo: texto('motivo') });
    await abrirPedido(pedido.id);
  });
};

// Busca no cardápio; uma etiqueta de balança volta como o produto com a quantidade dela.
aoEnviar('cardapio', async function () {
  var r = await api('GET', '/api/cardapio?busca=' + encodeURIComponent($('buscaCardapio').value.trim()));
  var lista = limpar('cardapioLista');
  r.produtos.forEach(function (p) {
    linha(lista, p.nome + ' · ' + dinheiro(p.preco) + '/' + p.unidade, [['Adicionar', function () {
      var item = { produtoId: p.id, quantidade: numero('qtdItem') || 1, observacao: texto('obsItem') };
      if (r.etiqueta) { item.quantidade = r.etiqueta.quantidade; item.etiqueta = r.etiqueta.codigo; }
      return itemEscolhido(item, p.nome);
    }]]);
  });
  if (r.produtos.length === 0) linha(lista, 'Nada encontrado.');
});
