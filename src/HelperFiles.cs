using System.Collections.Immutable;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Windows.Documents.DocumentStructures;
using System.Diagnostics.Eventing.Reader;
using System.Data.Common;
using System.Resources;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace OBLELIX;
