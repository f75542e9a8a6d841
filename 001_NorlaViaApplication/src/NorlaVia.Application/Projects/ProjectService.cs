using System.Text.Json;
using NorlaVia.Application.Common;
using NorlaVia.Application.Common.Contracts;
using NorlaVia.Domain.Entities;

namespace NorlaVia.Application.Projects;
