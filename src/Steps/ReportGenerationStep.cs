/*
 * Once the linker has written its compressed dependency report, expands it to plain XML beside the
 * original and writes a static HTML viewer that opens that XML in a browser. The step does nothing
 * unless the report option is on, and it expects an earlier stage to have produced the .xml.gz
 * file in the output directory. The viewer fetches the XML by the relative name linkreport.xml,
 * which matches DecompressedReportFileName, so both outputs must stay in the same folder.
 */
using System.IO;
using System.IO.Compression;

namespace AlreTro.Steps
{
    public class ReportGenerationStep : BaseUnityStep
    {
        public const string ReportFileNameNoExtension = "linkreport";
        public const string CompressedReportFileName = ReportFileNameNoExtension + ".xml.gz";

        public const string DecompressedReportFileName = ReportFileNameNoExtension + ".xml";

        public const string HtmlReportFileName = ReportFileNameNoExtension + ".html";

        protected override void Process()
        {
            // With reporting off, no file is read or written, even if an old report is present.
            if (!LinkerOptions.EnableReport)
            {
                return;
            }

            var compressedReportFilePath = Path.Combine(Context.OutputDirectory, CompressedReportFileName);

            // A missing report with reporting on is treated as an error rather than silently
            // skipped.
            if (!File.Exists(compressedReportFilePath))
            {
                throw new FileNotFoundException($"Expected the compressed report file to exist at {compressedReportFilePath}");
            }

            // The whole decompressed text is read into one string before writing; an existing .xml
            // or .html of the same name is overwritten.
            using (var sourceFile = File.OpenRead(compressedReportFilePath))
            using (var gzip = new GZipStream(sourceFile, CompressionMode.Decompress))
            using (var sr = new StreamReader(gzip))
            using (var targetFile = new StreamWriter(Path.Combine(Context.OutputDirectory, DecompressedReportFileName)))
            {
                targetFile.Write(sr.ReadToEnd());
            }

            WriteHtmlTo(Path.Combine(Context.OutputDirectory, HtmlReportFileName));
        }

        /// <summary>
        /// Writes a fixed page with no report data embedded; vis and jQuery UI are loaded from
        /// public CDNs, so viewing the page needs network access.
        /// </summary>
        static void WriteHtmlTo(string outputPath)
        {
            // ShowDeps in the page puts the chosen node at y 0, its usedBy set above at y -200 and
            // its requires set below at y 200, each tied by a hidden edge to an invisible anchor
            // node (ids 1 and 2) that holds the rows apart. Node ids equal their array positions,
            // which lets a double-click look up nodes[id] and redraw around that node. Only the
            // first 40 nodes are drawn, and the URL hash, polled every 100 ms, redraws the view
            // when it changes by hand or through history.
            using (var targetFile = new StreamWriter(outputPath))
            {
                // The page reads each dependencies/edge element's e and b attributes into two
                // maps: for e="A" b="B", usedBy[A] gains B and requires[B] gains A. Size elements
                // add a code value shown in parentheses after a node label. Search suggestions are
                // capped at 20 matches, and choosing one calls ShowDeps.
                targetFile.Write(@"<!DOCTYPE html>
<html lang=""en-us"">
  <head>
    <meta charset=""utf-8"">
    <meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">
    <title>Linkreport</title>
    <script src=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.js""></script>
    <script src=""https://code.jquery.com/jquery-1.12.4.js""></script>
    <script src=""https://code.jquery.com/ui/1.12.1/jquery-ui.js""></script>
    <link href=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.css"" rel=""stylesheet"" type=""text/css"" />
    <style type=""text/css"">
      #mygraph {
        width: 100%;
        height: calc(100% - 20px);
      }
      #searchNode {
        width: 400px;
      }
      html, body{
        height:100%;
        overflow:hidden;
      }
    </style>
    <script>
      usedBy = {};
      requires = {};
      allNodes = new Set();
      sizes = {};
      $.get(""linkreport.xml"",function(data){
        xmlDoc = data;
        dependencies = xmlDoc.getElementsByTagName(""dependencies"")[0];
        edges = dependencies.getElementsByTagName(""edge"");
        for (var i = 0; i < edges.length; i++)
        {
          edge = edges[i];
          e = edge.getAttribute(""e"");
          b = edge.getAttribute(""b"");
          if (typeof usedBy[e] === 'undefined')
            usedBy[e] = new Set();
          if (typeof requires[b] === 'undefined')
            requires[b] = new Set();
          usedBy[e].add(b);
          requires[b].add(e);
          allNodes.add(e);
          allNodes.add(b);
        }
        sizeNodes = dependencies.getElementsByTagName(""size"");
        for (var i = 0; i < sizeNodes.length; i++)
          sizes[sizeNodes[i].getAttribute(""node"")] = sizeNodes[i].getAttribute(""code"");

        allNodesArray = [...allNodes];
        $( ""#searchNode"" ).autocomplete({
          source: function(request, response) {
            var results = $.ui.autocomplete.filter(allNodesArray, request.term);
            response(results.slice(0, 20));
          },
          select: function(e, ui) {
            ShowDeps(ui.item.value);
          }
        });
      });
      function labelFor(label)
      {
        if (typeof sizes[label] !== 'undefined')
          label += "" ("" + sizes[label] + "")"";
        return label;
      }
      function ShowDeps(nodeName)
      {
        index = 0;
        nodes = [];
        edges = [];
        nodes.push({id: index++, label: labelFor(nodeName), nodeName: nodeName, y: 0, mass: 100, color: {background:'#9090ff', border:'#000000'}});
        nodes.push({id: index++, y: -200, hidden: true});
        nodes.push({id: index++, y: 200, hidden: true});
        if (typeof usedBy[nodeName] !== 'undefined')
        {
          for(let u of usedBy[nodeName])
          {
            edges.push({from: 0, to: index, arrows:'from'});
            edges.push({from: 1, to: index, hidden: true});
            if (typeof usedBy[u] !== 'undefined')
              nodes.push({id: index++, label: labelFor(u), nodeName: u, y: -200, color: {background:'#ff9090', border:'#000000'}});
            else
              nodes.push({id: index++, label: labelFor(u), nodeName: u, y: -200, color: {background:'#c05050', border:'#000000'}});
          }
        }
        if (typeof requires[nodeName] !== 'undefined')
        {
          for(let u of requires[nodeName])
          {
            edges.push({from: 0, to: index, arrows:'to'});
            edges.push({from: 2, to: index, hidden: true});
            nodes.push({id: index++, label: labelFor(u), nodeName: u, y: 200, color: {background:'#90ff90', border:'#000000'}});
          }
        }
        var container = document.getElementById('mygraph');
        var data = {
          nodes: nodes.slice(0, 40),
          edges: edges
        };
        var options = {
          nodes: {
              shape: 'box',
              shadow:true
          },
          edges: {
            shadow:true
          }
        };
        var network = new vis.Network(container, data, options);
        network.on(""doubleClick"", function (params) {
            if (params.nodes.length > 0)
              ShowDeps(nodes[params.nodes[0]].nodeName);
        });
        document.getElementById(""searchNode"").value = nodeName;
        window.location.hash = ""#""+nodeName;
      }
      var hash = window.location.hash;
      setInterval(function(){
          if (window.location.hash != hash) {
              hash = window.location.hash;
              ShowDeps(unescape(window.location.hash.substring(1)));
          }
      }, 100);
    </script>
  </head>
  <body>
    Node: <input type=""text"" id=""searchNode"">
    <br>
    <div id=""mygraph""></div>
  </body>
</html>");
            }
        }
    }
}
