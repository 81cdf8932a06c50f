/* SharePoint's column pages FldNewEx.aspx and FldEditEx.aspx, for a managed-metadata column: its
 * term set and anchor term (the parent term of its values) are picked in a term tree of the chosen
 * term store, drawn below the page's fields (SspId, TermSetId, AnchorId). A click on a term set
 * makes it the column's term set, without an anchor term; a click on a term makes it the anchor
 * term, in its term set. On an existing column (Field) the anchor term is also picked in
 * TermStoreSelectDialog (the column's terms) and in TermStoreParentSelectDialog (opened at the
 * anchor term): the term handed back last becomes the anchor term, none removes it. */
$(function () {
    var store = $('select[id$=SspId]'), termSet = $('input[id$=TermSetId]'), anchor = $('input[id$=AnchorId]');
    if (!store.length || !termSet.length || !anchor.length) return;
    var T = GRASP.termTree, lang = GRASP.lang || {}, field = $.url('?Field'), anchorName = '';
    var box = $('<div class="grasp_mmd_edit"></div>').insertAfter(anchor.closest('table'));
    if (field) $('<p class="grasp_hint"></p>').text(lang.grasp_mmd_edit_warning).appendTo(box);
    var chosen = $('<p></p>').appendTo(box), buttons = $('<p></p>').appendTo(box);
    var message = $('<div class="grasp_message"></div>').appendTo(box), tree = $('<div class="grasp_mmd_tree"></div>').appendTo(box);

    // the anchor term as a dialog's terms parameter ("name|id")
    function picked() { return anchor.val() ? anchorName + '|' + anchor.val() : ''; }
    function draw(answer, termId) {
        if (tree.children().length) tree.fancytree('destroy');
        message.text('');
        T.load(answer).fail(function (error) { message.text(error); });
        T.create(tree[0], { termStoreId: store.val(), root: answer, termId: termId });
    }
    function handBack(value) {
        var id = (value || '').split(';').pop().split('|')[1];
        if (!id) anchor.val('');
        draw(id ? T.path(store.val(), T.EMPTY, id) : T.root(store.val()), id);
    }
    function open(page, title, params) {
        GRASP.dialogs.open(page + '?' + $.param($.extend(params, { terms: picked() })), title, handBack);
    }

    if (field) $('<button type="button"></button>').text(lang.grasp_tss_dialog_title).appendTo(buttons).click(function () {
        open('TermStoreSelectDialog.aspx', lang.grasp_tss_dialog_title, { field: field, currentListUrl: $('[id$=ListUrl]').text() });
    });
    var parents = $('<button type="button"></button>').text(lang.grasp_tps_parent_terms).appendTo(buttons).click(function () {
        open('TermStoreParentSelectDialog.aspx', lang.grasp_tps_parent_terms, { termStoreId: store.val(), termId: anchor.val() });
    });

    // the active node is the column's choice: a term set, or a term with the term set above it
    tree.on('fancytreeactivate', function (event, data) {
        var node = data.node, set = $.grep([node].concat(node.getParentList()), function (n) { return n.data.termSetGuid; })[0];
        if (!set) return;
        termSet.val(set.data.termSetGuid);
        anchor.val(node.data.termGuid || '');
        anchorName = node.data.termGuid ? node.title : '';
        chosen.text(lang.grasp_term_treeview_webpart_termset + ': ' + set.title + (anchorName ? ', ' + lang.grasp_tps_parent_term + ': ' + anchorName : ''));
        parents.toggle(!!anchorName);
    }).on('fancytreeinit', function (event, data) {
        data.tree.visit(function (n) {
            if (!anchor.val() && n.data.termSetGuid === termSet.val()) { n.setActive(); n.makeVisible(); return false; }
        });
    });
    store.change(function () {
        termSet.val('');
        anchor.val('');
        chosen.text('');
        parents.hide();
        draw(T.root(store.val()));
    });
    parents.toggle(!!anchor.val());
    draw(anchor.val() ? T.path(store.val(), termSet.val(), anchor.val()) : T.root(store.val()), anchor.val());
});
