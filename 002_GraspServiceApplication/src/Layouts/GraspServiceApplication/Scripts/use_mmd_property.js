/* TermStoreSelectDialog.aspx: picks terms of a managed metadata field's term set into the basket
 * and hands them back to the form that opened the dialog as "name|id;name|id" (the form of the
 * dialog's terms parameter). */
$(function () {
    var T = GRASP.termTree, lang = GRASP.lang || {};
    var basket = $('[id$=tss_basket]'), terms = T.basket(basket), store = $('[id$=tss_termstore]'), message = $('#grasp_message');
    var termStoreId = $('[id$=tss_termstoreguid]').val() || store.val() || '';
    var termSetId = $('[id$=tss_selectedtermset]').val() || T.EMPTY;
    var anchorId = $('[id$=tss_selectedterm]').val() || T.EMPTY;

    // the field's term set (below its anchor term, if it has one), else the whole store
    function root() {
        return termSetId !== T.EMPTY ? T.rootWithoutGroup(termStoreId, termSetId, anchorId) : T.root(termStoreId);
    }
    function show(text) { message.text(text || ''); }

    var tree = T.create('#grasp_tree', { termStoreId: termStoreId, root: root(), pick: terms.add });
    store.change(function () {
        termStoreId = tree.options.termStoreId = store.val();
        tree.reload(T.load(root()));
    });
    $('#grasp_search').keydown(function (e) {
        if (e.which !== 13) return;
        e.preventDefault();
        var text = $.trim(this.value);
        show('');
        if (text === '') { tree.reload(T.load(root())); return; }
        if (text.length < 2) { show(lang.grasp_enter_more_than_one_char); return; }
        T.call('searchTermTreeWithoutGroup', { termStoreId: termStoreId, termSetId: termSetId, termId: anchorId, substring: text })
            .then(function (found) { tree.reload(T.nodes(found)); }, show);
    });
    $('[id$=tss_dialog_ok_button]').click(function (e) { e.preventDefault(); terms.ok(); });
    $('[id$=tss_dialog_cancel_button]').click(function (e) { e.preventDefault(); terms.cancel(); });
});
