/* The term store manager of Central Administration (termstoremanager.aspx): the commands and
 * properties of its selected node. A group is exported or terms are imported into it from a file, a
 * term set is exported (dialogs.js); a term opens in the term tree browser, its parent, child and
 * related terms are changed (TermStoreParentOrChildSelectDialog.aspx), and its parent and related
 * terms and custom properties are shown (GraspAjax). The selected node is the page's li.selected,
 * with data-kind (termstore, group, termset or term), data-id and data-name, inside the li of its
 * term set, group and term store; the commands go into #termstore_commands, the properties into
 * #termstore_properties. */
$(function () {
    var D = GRASP.dialogs, lang = GRASP.lang || {};
    var ajaxUrl = '/_layouts/GraspServiceApplication/GraspAjax.aspx/';
    var selected = $('li.selected'), commands = $('#termstore_commands'), properties = $('#termstore_properties');
    var termId = selected.attr('data-id');

    // the selected node or the node of that kind above it: { id, name }
    function node(kind) {
        var li = selected.closest('li[data-kind=' + kind + ']');
        return { id: li.attr('data-id'), name: li.attr('data-name') };
    }
    var store = node('termstore'), group = node('group'), termSet = node('termset');

    // Calls a page method of GraspAjax; the promise gets its answer (d), parsed JSON.
    function call(method, params) {
        return $.ajax({
            type: 'POST',
            url: ajaxUrl + method,
            data: JSON.stringify(params),
            contentType: 'application/json; charset=utf-8',
            dataType: 'json'
        }).then(function (answer) { return JSON.parse(answer.d); });
    }

    function command(text, action) {
        commands.append($('<a href="#">').text(text).click(function (e) { e.preventDefault(); action(); }), ' ');
    }

    if (selected.attr('data-kind') === 'group') {
        command(lang.grasp_termstore_command_export_group, function () { D.exportTerms(store.id, group.name); });
        command(lang.grasp_dialog_term_import_title, function () { D.importTermsFromFile(store.id, group.id); });
    }
    if (selected.attr('data-kind') === 'termset') {
        command(lang.grasp_termstore_command_export_termset, function () { D.exportTerms(store.id, group.name, termSet.name); });
    }
    if (selected.attr('data-kind') !== 'term') return;

    command(lang.grasp_termstore_command_open_term, function () {
        D.open('TermTreeBrowser.aspx?termstore=' + store.id + '&group=' + group.id + '&termset=' + termSet.id + '&term=' + termId, lang.grasp_treebrowser_title);
    });

    var table = $('<table>').appendTo(properties), message = $('<p class="grasp_message">').appendTo(properties);
    function row(label, content) {
        table.append($('<tr>').append($('<td>').text(label), $('<td>').append(content)));
    }
    function names(terms) {
        return $.map(terms, function (t) { return t.name; }).join(', ');
    }
    // a row whose button opens the select dialog; its terms ("name|id;name|id") go into list
    function change(editType, title, list) {
        row(title, $('<button type="button">').text(lang.grasp_change_button).click(function () {
            D.open('TermStoreParentOrChildSelectDialog.aspx?termStoreId=' + store.id + '&termId=' + termId + '&editType=' + editType, title, function (value) {
                if (list) list.text(names($.map(value ? value.split(';') : [], function (t) { return { name: t.split('|')[0] }; })));
                message.text(lang.grasp_termstore_update_warning);
            });
        }));
    }

    var parents = $('<span>'), related = $('<span>'), params = { termStoreId: store.id, termId: termId };
    row(lang.grasp_tps_parent_terms, parents);
    row(lang.grasp_tps_related_terms, related);
    change('parents', lang.grasp_tps_change_parents, parents);
    change('children', lang.grasp_tps_change_children);
    change('related', lang.grasp_trs_change_related, related);
    call('getParentTerms', params).done(function (terms) { parents.text(names(terms)); });
    call('getRelatedTerms', params).done(function (terms) { related.text(names(terms)); });

    var custom = $('<table>').append($('<tr>').append($('<th>').text(lang.grasp_custom_properties_property), $('<th>').text(lang.grasp_custom_properties_value)));
    properties.append($('<h3>').text(lang.grasp_custom_properties_tab), custom);
    call('getCustomProperties', params).done(function (pairs) {
        $.each(pairs, function (i, p) { custom.append($('<tr>').append($('<td>').text(p.key), $('<td>').text(p.value))); });
    });
});
