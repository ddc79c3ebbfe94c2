// Comum às páginas do celular: a sessão (o token fica guardado no aparelho) e as chamadas à API.
var token = localStorage.getItem('token');
// Sem sessão, as páginas dos apps voltam para a tela de entrada.
if (!token && location.pathname !== '/') location.href = '/';

function $(id) { return document.getElementById(id); }

// Chama a API com o token. O erro sai com a mensagem do servidor (campo "erro") e o corpo dela.
async function api(metodo, url, corpo, chave) {
  var cab = {};
  if (token) cab.Authorization = 'Bearer ' + token;
  if (corpo !== undefined) cab['Content-Type'] = 'application/json';
  if (chave) cab['X-Chave'] = chave;
  var r = await fetch(url, { method: metodo, headers: cab, body: corpo === undefined ? undefined : JSON.stringify(corpo) });
  var dados = null;
  try { dados = await r.json(); } catch (e) { }
  if (r.status === 401 && token) sair();
  if (!r.ok) {
    var erro = new Error((dados && dados.erro) || 'Erro ' + r.status + '.');
    erro.status = r.status;
    erro.dados = dados || {};
    throw erro;
  }
  return dados;
}

// Esquece a sessão neste aparelho.
function sair() {
  token = null;
  localStorage.removeItem('token');
  if (location.pathname !== '/') location.href = '/';
}

function aviso(texto) { $('aviso').textContent = texto || ''; }

// Roda uma ação da tela e mostra o erro, se houver.
async function tentar(acao) {
  aviso('');
  try { await acao(); } catch (e) { aviso(e.message); }
}

// Liga o envio de um formulário a uma ação.
function aoEnviar(id, acao) {
  $(id).onsubmit = function (e) { e.preventDefault(); tentar(acao); };
}

// Esvazia um elemento e o devolve.
function limpar(id) { var e = $(id); e.textContent = ''; return e; }

// Uma linha de lista com texto e botões [rótulo, ação].
function linha(lista, texto, botoes) {
  var li = document.createElement('li');
  li.textContent = texto + ' ';
  (botoes || []).forEach(function (b) {
    var bt = document.createElement('button');
    bt.type = 'button';
    bt.textContent = b[0];
    bt.onclick = function () { tentar(b[1]); };
    li.appendChild(bt);
  });
  lista.appendChild(li);
  return li;
}

// Uma opção de lista de escolha.
function opcao(select, valor, texto) {
  var o = document.createElement('option');
  o.value = valor;
  o.textContent = texto;
  select.appendChild(o);
}

// Texto digitado; em branco é null.
function texto(id) { var t = $(id).value.trim(); return t === '' ? null : t; }

// Número digitado, com vírgula ou ponto; em branco é null.
function numero(id) { var t = texto(id); return t === null ? null : Number(t.replace(',', '.')); }

function dinheiro(v) { return Number(v || 0).toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' }); }

function hora(d) { return d ? new Date(d).toLocaleString('pt-BR') : ''; }

// Chave de envio único: repetir o envio com ela devolve a primeira resposta, sem gravar de novo.
function novaChave() {
  var b = crypto.getRandomValues(new Uint8Array(16));
  b[6] = (b[6] & 15) | 64;
  b[8] = (b[8] & 63) | 128;
  var h = Array.from(b, function (x) { return (x + 256).toString(16).slice(1); }).join('');
  return h.slice(0, 8) + '-' + h.slice(8, 12) + '-' + h.slice(12, 16) + '-' + h.slice(16, 20) + '-' + h.slice(20);
}
