/* The SPARQL query web part (SPARQLQueryWebPartUserControl.ascx) and its tool pane (SPARQLQueryWebPartToolPart).
 *
 * In the part: a click on a sent value (a.grasp_qp_send, written by the query printers) writes
 * "variable;value" into the part's hidden field sparql_webpart_send_data and posts the page back,
 * so that the part passes the value to connected parts.
 *
 * In the tool pane: the external endpoint's check box enables its type and URL, which are checked
 * with GraspAjax's checkIfEndpointIsValid; the query is edited with CodeMirror and its variables
 * (getQueryVariables) can be mapped: shown under another name, sent, shown as the documents tagged
 * with their terms, or hidden; the mappings are kept as the JSON that GraspTools.parseMappingsAsJSON
 * reads ([{"variable": "x", "action": "show", "value": "Name"}, ...]) in
 * grasp_sparql_variable_mapping_json. The printer's help link follows the chosen printer, and the
 * preview shows the query's result printed as chosen (GraspAjax's query). */
var GRASP = GRASP || {};
GRASP.sparqlWebPart = (function ($) {
    var ajaxUrl = '/_layouts/GraspServiceApplication/GraspAjax.aspx/';

    // Calls a page method of GraspAjax; the promise gets its answer (d), parsed when it is JSON,
    // or fails with the error's message.
    function call(method, params) {
        return $.ajax({
            type: 'POST',
            url: ajaxUrl + method,
            data: JSON.stringify(params || {}),
            contentType: 'application/json; charset=utf-8',
            dataType: 'json'
        }).then(function (answer) {
            var d = answer.d;
            if (typeof d === 'string' && /^[\[{]/.test(d)) d = JSON.parse(d);
            return d;
        }, function (xhr) {
            try { return JSON.parse(xhr.responseText).Message; } catch (e) { return xhr.status + ' ' + xhr.statusText; }
        });
    }

    function text(key, fallback) {
        return (GRASP.lang && GRASP.lang[key]) || fallback;
    }

    // a sent value: into the part's hidden field, and the page posted back
    $(document).on('click', 'a.grasp_qp_send', function (event) {
        event.preventDefault();
        var part = $(this).closest('.grasp_sparql_webpart');
        if (!part.length) return; // e.g. in the tool pane's preview
        part.find('input[id$="sparql_webpart_send_data"]').val($(this).attr('data-grasp-variable') + ';' + $(this).attr('data-grasp-value'));
        if (window.__doPostBack) __doPostBack('', ''); else part.closest('form').submit();
    });

    $(function () {
        var query = $('#grasp_sparql_query_edit');
        if (!query.length) return;

        // the external endpoint
        var useOther = $('#grasp_sparql_use_other_endpoint'), type = $('#grasp_sparql_endpoint_type'), url = $('#grasp_sparql_endpoint_url'),
            loading = $('#grasp_sparql_sparqlendpoint_ajax'), ok = $('#grasp_sparql_sparqlendpoint_check_mark_green'),
            notOk = $('#grasp_sparql_sparqlendpoint_check_mark_red');
        function checkEndpoint() {
            ok.hide(); notOk.hide();
            if (!useOther.is(':checked') || !$.trim(url.val())) return;
            loading.show();
            call('checkIfEndpointIsValid', { endpointURL: $.trim(url.val()), endpointType: type.val() })
                .always(function () { loading.hide(); })
                .done(function (valid) { (valid ? ok : notOk).show(); })
                .fail(function () { notOk.show(); });
        }
        useOther.change(function () {
            // disabled fields are not posted: the part then queries its service's triple store
            type.prop('disabled', !this.checked);
            url.prop('disabled', !this.checked);
            checkEndpoint();
        });
        url.change(checkEndpoint);
        type.change(checkEndpoint);
        checkEndpoint();

        // the variable mappings
        var mappingField = $('#grasp_sparql_variable_mapping_json'), mappingDiv = $('#grasp_sparql_variable_mapping'),
            queryOk = $('#grasp_sparql_sparqlquery_check_mark_green'), queryNotOk = $('#grasp_sparql_sparqlquery_check_mark_red'),
            mappingLoading = $('#grasp_sparql_variable_mapping_ajax');
        var actions = ['show', 'link_to', 'link_to_doc', 'send', 'hide'];
        var mappings = [], variables = [], fields = [];
        try { mappings = JSON.parse(mappingField.val() || '[]'); } catch (e) { mappings = []; }

        function save() {
            mappingField.val(JSON.stringify(mappings));
        }

        // the value of a mapping: a name, or for link_to_doc the managed-metadata field (any: "")
        function valueInput(mapping) {
            if (mapping.action === 'hide') return $('<span />');
            if (mapping.action !== 'link_to_doc') return $('<input type="text" />').val(mapping.value || '');
            var select = $('<select />').append($('<option value="" />').text(text('grasp_dlview_all_mmds', '(all)')));
            $.each(fields, function (i, f) {
                select.append($('<option />').val(f.id).text(f.title + (f.list ? ' [' + f.list + ']' : '')));
            });
            return select.val(mapping.value || '');
        }

        function draw() {
            var table = $('<table />');
            var known = variables.slice();
            $.each(mappings, function (i, m) { if ($.inArray(m.variable, known) < 0) known.push(m.variable); });
            $.each(mappings, function (i, mapping) {
                var variable = $('<select class="grasp_sparql_mapping_variable" />'), action = $('<select class="grasp_sparql_mapping_action" />');
                $.each(known, function (j, v) { variable.append($('<option />').val(v).text('?' + v)); });
                $.each(actions, function (j, a) { action.append($('<option />').val(a).text(text('grasp_sparql_webpart_mapping_' + a, a))); });
                variable.val(mapping.variable);
                action.val(mapping.action);
                var value = valueInput(mapping).addClass('grasp_sparql_mapping_value');
                var remove = $('<a href="#" class="grasp_sparql_mapping_remove">x</a>');
                variable.change(function () { mapping.variable = variable.val(); save(); });
                action.change(function () { mapping.action = action.val(); mapping.value = ''; save(); draw(); });
                value.change(function () { mapping.value = value.val(); save(); });
                remove.click(function () { mappings.splice(i, 1); save(); draw(); return false; });
                table.append($('<tr />').append($('<td />').append(variable), $('<td />').append(action), $('<td />').append(value), $('<td />').append(remove)));
            });
            var add = $('<a href="#" class="grasp_sparql_mapping_add">+ ?</a>').click(function () {
                if (known.length === 0) return false;
                mappings.push({ variable: known[0], action: 'show', value: '' });
                save(); draw();
                return false;
            });
            mappingDiv.empty().append(table, add);
        }

        // the query's variables; the check marks say whether it parses
        var pending;
        function readVariables() {
            mappingLoading.show();
            call('getQueryVariables', { queryText: query.val() }).always(function () { mappingLoading.hide(); }).done(function (answer) {
                queryOk.toggle(!!answer.success);
                queryNotOk.toggle(!answer.success).attr('title', answer.message || '');
                if (answer.success) variables = answer.vars ? answer.vars.split(',') : [];
                draw();
            }).fail(function () { queryOk.hide(); queryNotOk.show(); });
        }

        if (window.CodeMirror) {
            var editor = CodeMirror.fromTextArea(query[0], { mode: 'application/x-sparql-query', lineNumbers: true });
            editor.on('change', function () {
                editor.save();
                clearTimeout(pending);
                pending = setTimeout(readVariables, 500);
            });
        } else {
            query.on('keyup change', function () { clearTimeout(pending); pending = setTimeout(readVariables, 500); });
        }
        call('getManagedMetadataProperties', {}).done(function (answer) { fields = answer || []; draw(); });
        draw();
        readVariables();

        // the printer's help and options
        var printer = $('#grasp_sparql_queryprinter_select'), help = $('#grasp_sparql_queryprinter_help'), options = $('#grasp_sparql_additionaloptions');
        function showPrinter() {
            var chosen = printer.find('option:selected'), helpUrl = chosen.attr('helpURL');
            help.attr('href', helpUrl || '#').toggle(!!helpUrl);
            // the options are kept, but the printer reads none
            options.prop('readOnly', chosen.attr('hasAdditionalOptions') !== 'True').css('opacity', chosen.attr('hasAdditionalOptions') === 'True' ? 1 : 0.5);
        }
        printer.change(showPrinter);
        showPrinter();

        // the preview
        var preview = $('<div id="grasp_sparql_preview" />');
        $('<input type="button" id="grasp_sparql_preview_button" value="Preview" />').insertAfter(options).after(preview).click(function () {
            var external = useOther.is(':checked');
            preview.text('...');
            call('query', {
                queryText: query.val(), queryPrinter: printer.val(), endpointURL: external ? $.trim(url.val()) : '',
                endpointType: external ? type.val() : '', options: options.val(), variableDecoration: mappingField.val()
            }).done(function (answer) {
                preview.html(answer.success + (answer.error ? '<ul class="grasp_sparql_webpart_error_message">' + answer.error + '</ul>' : ''));
            }).fail(function (error) {
                preview.empty().append($('<span class="grasp_sparql_webpart_error_message" />').text(error));
            });
        });
    });

    return { call: call };
})(jQuery);
