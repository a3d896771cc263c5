// Fills a widget from the Dashboard web service: POSTs the arguments to Dashboard.asmx/<method>
// and shows the Data/Item elements of the answer as a number, a percentage or a list of bars.
function dashLoad(id, method, args, style) {
    var body = Object.keys(args).map(function (k) { return k + '=' + encodeURIComponent(args[k]); }).join('&');
    fetch('Dashboard.asmx/' + method, { method: 'POST', credentials: 'same-origin', body: body,
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' } })
        .then(function (r) { return r.text(); })
        .then(function (text) {
            var items = new DOMParser().parseFromString(text, 'text/xml').getElementsByTagName('Item');
            var el = document.getElementById(id).querySelector('.data'), total = 0, html = '';
            for (var i = 0; i < items.length; i++) { total += Number(value(items[i], 'Value')); }
            for (var j = 0; j < items.length; j++) {
                var v = value(items[j], 'Value'), f = value(items[j], 'Field');
                if (style === 'total') { html += '<div class="total">' + v + '</div>'; }
                else if (style === 'gauge') { html += '<div class="total">' + v + '%</div>'; }
                else {
                    var share = total ? Math.round(100 * v / total) : 0;
                    html += '<div class="row"><span>' + f + '</span> <b>' + v + '</b>' + (style === 'pie' ? ' (' + share + '%)' : '')
                        + '<div class="bar" style="width:' + share + '%"></div></div>';
                }
            }
            el.innerHTML = html || 'No data';
        });
    function value(item, name) { var e = item.getElementsByTagName(name)[0]; return e ? e.textContent : ''; }
}
