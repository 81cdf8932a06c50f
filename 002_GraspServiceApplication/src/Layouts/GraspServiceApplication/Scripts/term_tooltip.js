/* Tooltips for the terms of a term tree (qtip2): when the pointer rests on a term, its term set,
 * group, description, parent terms and synonyms, from GraspAjax's getTermTooltip. */
var GRASP = GRASP || {};
GRASP.termTooltip = (function ($) {
    function text(data) {
        var lang = GRASP.lang || {}, html = $('<div class="grasp_term_tooltip"></div>');
        function row(label, value) {
            if (value) $('<div></div>').append($('<b></b>').text(label + ': '), $('<span></span>').text(value)).appendTo(html);
        }
        row(lang.grasp_term_treeview_webpart_termset || 'Term set', data.termSetName);
        row(lang.grasp_term_treeview_webpart_group || 'Group', data.groupName);
        row(lang.grasp_mt_description || 'Description', data.description);
        row(lang.grasp_tps_parent_terms || 'Parent terms', (data.parentLabels || []).join(', '));
        row(lang.grasp_mt_synonyms || 'Synonyms', (data.synonyms || []).join(', '));
        return html;
    }

    // Gives the terms of the tree in the container their tooltips (termStore: the store's id or
    // name); a term's tooltip is made when the pointer first comes to it, once its data are there.
    function attach(container, termStore) {
        $(container).on('mouseover', 'span.fancytree-node', function () {
            var span = $(this), node = $.ui.fancytree.getNode(this);
            if (!node || !node.data.termGuid || span.data('grasp_tooltip')) return;
            span.data('grasp_tooltip', true);
            GRASP.termTree.call('getTermTooltip', { termStoreName: termStore, termId: node.data.termGuid }).then(function (data) {
                span.qtip({
                    content: { text: data ? text(data) : '-' },
                    show: { ready: true },
                    position: { my: 'left center', at: 'right center' },
                    style: { classes: 'qtip-light qtip-shadow' }
                });
            });
        });
    }

    return { attach: attach };
})(jQuery);
