using System.Text.Json;
using NorlaVia.Domain.Entities;

namespace NorlaVia.Application.Projects;
