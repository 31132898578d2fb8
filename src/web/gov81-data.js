// The deck's data: 81 nodes, N1 to N81 (N81 is the presidential apex), and the three live
// portals that the window's top bar opens.
(function () {
  var nodes = [];
  for (var i = 1; i <= 80; i++) nodes.push({ id: 'N' + i, name: 'Node ' + i });
  nodes.push({ id: 'N81', name: 'Presidential Apex' });
  window.GOV81_DATA = {
    nodes: nodes,
    portals: [
      { title: 'N81 Presidential Apex', url: 'https://president.garbelia.example/' },
      { title: 'GarbeLia /gov', url: 'https://garbelia.example/gov' },
      { title: 'Libes App Store', url: 'https://libes.garbelia.example/store' }
    ]
  };
})();
